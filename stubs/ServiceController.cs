// Stand-in for the Windows service control manager, which Mono lacks: it lists the services
// installed on this machine as Linux keeps them, one per systemd unit file NAME.service.
using System.Collections.Generic;
using System.IO;

namespace System.ServiceProcess
{
	public class ServiceController
	{
		public string ServiceName { get; private set; }

		public static ServiceController[] GetServices()
		{
			List<ServiceController> services = new List<ServiceController>();
			foreach (string folder in new[] { "/etc/systemd/system", "/lib/systemd/system" })
			{
				if (!Directory.Exists(folder))
					continue;
				foreach (string file in Directory.GetFiles(folder, "*.service"))
					services.Add(new ServiceController { ServiceName = Path.GetFileNameWithoutExtension(file) });
			}
			return services.ToArray();
		}
	}
}
