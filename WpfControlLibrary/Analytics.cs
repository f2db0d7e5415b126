/*
 * Starts usage measurement once, on first use of this class, tagged with the application's product
 * version, and exposes the shared measurement client.
 */
using CSharpAnalytics;


namespace WpfControlLibrary
{
	public static class Analytics
	{
        static Analytics()
        {
            AutoMeasurement.Instance = new CSharpAnalytics.WinFormAutoMeasurement();

            string version = System.Windows.Forms.Application.ProductVersion;
            AutoMeasurement.Start(new MeasurementConfiguration("UA-XXXXXXX-X", "torroria", version));
        }

        public static CSharpAnalytics.Protocols.Measurement.MeasurementAnalyticsClient Client { get { return AutoMeasurement.Client; } }
	}
}
