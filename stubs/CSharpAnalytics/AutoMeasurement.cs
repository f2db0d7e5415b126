// Stand-in for the CSharpAnalytics analytics client (an analytics service is not rebuilt): only
// the members that WpfControlLibrary calls. It records nothing and sends nothing.
namespace CSharpAnalytics
{
    public class WinFormAutoMeasurement
    {
    }

    public class MeasurementConfiguration
    {
        public MeasurementConfiguration(string accountId, string applicationName, string applicationVersion)
        {
        }
    }

    public static class AutoMeasurement
    {
        public static WinFormAutoMeasurement Instance { get; set; }
        public static Protocols.Measurement.MeasurementAnalyticsClient Client { get; private set; }

        public static void Start(MeasurementConfiguration configuration)
        {
            Client = new Protocols.Measurement.MeasurementAnalyticsClient();
        }
    }
}

namespace CSharpAnalytics.Protocols.Measurement
{
    public class MeasurementAnalyticsClient
    {
        /// <summary>
        /// Sends nothing.
        /// </summary>
        public void TrackScreenView(string screenName)
        {
        }
    }
}
