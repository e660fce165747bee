/*
 * Finds consumer types in the assemblies next to the executing one. It creates a consumer for a
 * job by matching the job's Method to a type name. Initialize must run first; until then no
 * consumer is found.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Selriza.Logging.Messaging;

namespace CaldeTia.Jobs
{
	public class JobConsumersFactory
	{
		Dictionary<string, Type> ActivableConsumers = new Dictionary<string, Type>();

		public JobConsumersFactory Initialize() 
		{
			/* browse current path for .*Consumers.dll */
			var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var files = Directory.GetFiles(path, "*.*Consumers.dll");

			foreach(string file in files) {
				MessageManager.Instance.Send(this, "Inspecting consumers assembly " + file);
				var assembly = Assembly.LoadFile(file);
				foreach(Type type in assembly.GetTypes()) {
					if(type.GetInterface("IJobConsumer") != null && type.Name.EndsWith("Consumer")) {
						MessageManager.Instance.Send (this, "Adding " + type.Name + " to the list of usable consumers.");
						// The key drops the 8-character "Consumer" suffix, so BackupConsumer is
						// registered as Backup. A repeated name makes Dictionary.Add throw.
						ActivableConsumers.Add(type.Name.Substring(0, type.Name.Length - 8), type);
					} 
				}
			}

			return this;
		}

		public IJobConsumer GetSuitableConsumer(Job job) 
		{
			foreach(string item in ActivableConsumers.Keys) {
				// The match ignores case. Each call returns a new instance already bound to the
				// job, or null when no name matches.
				if(item.ToLower() == job.Method.ToLower()) {
					IJobConsumer o = (IJobConsumer) Activator.CreateInstance(ActivableConsumers[item]);
					return o.Initialize(job);
				}

			}
			return null;
		}

	}
}
