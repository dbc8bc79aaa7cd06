using System.Linq;
using System.Net.NetworkInformation;
using Xamarin.Forms;

namespace AlviRel.Services
{
	/// <summary>
	/// While started, keeps App.IsOnWifi in step with the device's network connections.
	/// </summary>
	public class MonitorService
	{
		public static MonitorService Instance { get; } = new MonitorService();

		public void Start()
		{
			NetworkChange.NetworkAddressChanged += NetworkChanged;
			NetworkChanged(null, null);
		}

		public void Stop()
		{
			NetworkChange.NetworkAddressChanged -= NetworkChanged;
		}

		void NetworkChanged(object sender, System.EventArgs e)
		{
			if (Application.Current is App app)
			{
				app.IsOnWifi = NetworkInterface.GetAllNetworkInterfaces().Any(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
			}
		}
	}
}
