/*
 * Entry point that runs the worker either as a plain console process or under the Windows service
 * control manager.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace Melralia.China.Client.U2
{
    static class Program
	{
		static void Main()
		{
			if (Environment.UserInteractive)
			{
				Service svcs = new Service();
				svcs.InitStart();
				// The workers run on background pool threads, so this sleep of 1,000,000 ms (about
				// 16.7 minutes) sets how long a console run lasts.
				Thread.Sleep(1000000);
			}
			else
			{
				ServiceBase[] services;
				services = new ServiceBase[] 
			{ 
				new Service()
			};
				ServiceBase.Run(services);
			}
		}
	}
}
