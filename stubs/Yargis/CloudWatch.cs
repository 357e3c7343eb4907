// Stand-in for the Amazon CloudWatch client (AWSSDK.CloudWatch): PutMetricData posts the CloudWatch
// Query API form (Action=PutMetricData) to AWS_ENDPOINT_URL when set, else to the region's endpoint.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;

namespace Amazon.CloudWatch
{
    public class StandardUnit : ConstantClass
    {
        public static readonly StandardUnit Count = new StandardUnit("Count");

        public StandardUnit(string value) : base(value) { }
    }

    public class AmazonCloudWatchClient
    {
        private readonly string accessKeyId;
        private readonly string endpoint;

        /// <summary>
        /// The secret key is ignored in this stub, so requests go unsigned, unlike the SDK client,
        /// which signs each request with it.
        /// </summary>
        public AmazonCloudWatchClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
            accessKeyId = awsAccessKeyId;
            endpoint = System.Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL")
                ?? string.Format("https://monitoring.{0}.amazonaws.com/", region.SystemName);
        }

        /// <summary>
        /// Returns nothing in this stub, unlike the SDK, whose PutMetricData returns a
        /// PutMetricDataResponse.
        /// </summary>
        public void PutMetricData(PutMetricDataRequest request)
        {
            var form = new NameValueCollection
            {
                { "Action", "PutMetricData" },
                { "Version", "2010-08-01" },
                { "AWSAccessKeyId", accessKeyId },
                { "Namespace", request.Namespace },
            };
            for (int i = 0; i < request.MetricData.Count; i++)
            {
                MetricDatum datum = request.MetricData[i];
                string prefix = "MetricData.member." + (i + 1) + ".";
                form.Add(prefix + "MetricName", datum.MetricName);
                form.Add(prefix + "Unit", datum.Unit.Value);
                form.Add(prefix + "Value", datum.Value.ToString(CultureInfo.InvariantCulture));
                for (int j = 0; j < datum.Dimensions.Count; j++)
                {
                    form.Add(prefix + "Dimensions.member." + (j + 1) + ".Name", datum.Dimensions[j].Name);
                    form.Add(prefix + "Dimensions.member." + (j + 1) + ".Value", datum.Dimensions[j].Value);
                }
            }
            using (var web = new WebClient())
            {
                web.UploadValues(endpoint, "POST", form);
            }
        }
    }
}

namespace Amazon.CloudWatch.Model
{
    public class PutMetricDataRequest
    {
        public string Namespace { get; set; }
        public List<MetricDatum> MetricData { get; set; } = new List<MetricDatum>();
    }

    public class MetricDatum
    {
        public string MetricName { get; set; }
        public StandardUnit Unit { get; set; }
        public double Value { get; set; }
        public List<Dimension> Dimensions { get; set; } = new List<Dimension>();
    }

    public class Dimension
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
