using System;
using System.Net.Http;
using System.Threading.Tasks;
using EasyCore;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Reports the device's OS and app versions to the EasyCockpit service in the background:
    /// GET {DestinationsData.ServiceURL}UpdateDeviceInfo.aspx?DeviceID=..&amp;OSVersion=..&amp;AppVersion=..&amp;Platform=Android,
    /// the values URL-escaped. onSuccess runs, on a worker thread, when the service answers 200
    /// with the body "OK"; any other outcome is ignored, so the report is sent again next start.
    /// </summary>
    public class UpdateDeviceInfo
    {
        public enum Platform
        {
            Android
        }

        public UpdateDeviceInfo(string deviceId, string osVersion, string appVersion, Platform platform, Action onSuccess)
        {
            string url = string.Format("{0}UpdateDeviceInfo.aspx?DeviceID={1}&OSVersion={2}&AppVersion={3}&Platform={4}",
                DestinationsData.ServiceURL, Uri.EscapeDataString(deviceId ?? ""), Uri.EscapeDataString(osVersion ?? ""), Uri.EscapeDataString(appVersion ?? ""), platform);

            Task.Run(async () =>
            {
                try
                {
                    using (var client = new HttpClient())
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    {
                        if (response.IsSuccessStatusCode && (await response.Content.ReadAsStringAsync()).Trim() == "OK")
                        {
                            onSuccess();
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
