using System;
using CaldeTia.DataServices.Client;
using System.Threading;
using CaldeTia.DataModel.Agents;
using CaldeTia.Jobs;

namespace Selriza.Plugins
{
    /// <summary>
    /// Decides if to use proxied (delivery service) network execution or direct network execution (direct http port rule) 
    /// For system usage only
    /// </summary>
    public class OnOffNetworkExecution
    {
        /// <summary>
        /// Provides read acces to a named plugin accross a unique plugin instance
        /// </summary>
        /// <param name="targetpluginclass">full class name of target plugin</param>
        /// <param name="content">plugin defined 'file' of content to work on</param>
        /// <param name="offset">offset of read in bytes (0 based)</param>
        /// <param name="len">length of read in bytes</param>
        /// <returns></returns>
        public static byte[] Read(DesktopAgent agent, string targetpluginclass, string content, long offset, long len)
        {
            // With no direct endpoint there is no fallback for raw data access, and the call
            // throws.
            if (String.IsNullOrEmpty(agent.EndpointURL))
                throw new NotImplementedException();
            return CaldeTiaProxyServiceClient.Instance.Configure(agent.EndpointURL).ReadRaw(targetpluginclass,content,offset,len);
        }

        /// <summary>
        /// Provides write access to a named plugin accross a unique plugin instance
        /// </summary>
        /// <param name="targetpluginclass">full name of plugin class</param>
        /// <param name="file">plugin named container of data</param>
        /// <param name="offset">position in bytes (0 based)</param>
        /// <param name="buffer">data to be written</param>
        public static void Write(DesktopAgent agent, string targetpluginclass, string file, long offset, byte[] buffer)
        {
            if (String.IsNullOrEmpty(agent.EndpointURL))
                throw new NotImplementedException();
            // targetpluginclass is not passed to WriteRaw, so the target plugin is chosen only by
            // the endpoint and the file name.
            CaldeTiaProxyServiceClient.Instance.Configure(agent.EndpointURL).WriteRaw(file,offset,buffer);
        }


        /// <summary>
        /// Submits a job to an agent
        /// </summary>
        /// <param name="job">job to be submitted for execution</param>
        /// <param name="agent">target execution instance</param>
        /// <returns></returns>
        public static Job ExecuteJob(Job job, DesktopAgent agent)
        {
            // These fields are written into the caller's job object before submission, so the
            // caller sees them even if submission fails.
            job.AgentId = agent.UniqueID;
            job.CreationDate = DateTime.Now;
            job.VMUniqueId = agent.Signature;
            job.Status = JobStatus.Pending;

            //determine mechanism for execution...if record has a public endpoint, then remote execution with proxied http mechanism
            if (!String.IsNullOrEmpty(agent.EndpointURL))
                job = CaldeTiaProxyServiceClient.Instance.Configure(agent.EndpointURL, false).SubmitRaw(job); //try proxy aquired over http but unproxied
            else //if its not, then we must communicate with agent on a unique media share
            {
                job = CaldeTiaServiceClient.Instance.EnqueueJobCommand(job);
                // Async jobs return right after being queued, without waiting and without the
                // exception check below.
                if (job.Async)
                    return job;
                // Polls once a second with no timeout, so this call blocks forever if the job
                // never completes.
                while (!CaldeTiaServiceClient.Instance.JobHasCompleted(job.UniqueID))
                    Thread.Sleep(new TimeSpan(0, 0, 1));
                // The job is fetched again because the queued copy does not reflect the agent's
                // final status.
                job = CaldeTiaServiceClient.Instance.GetJob(job.UniqueID, true);
            }
            if (job.Status == JobStatus.CompletedWithException)
                throw new Exception(job.StatusMessage);
            return job;
        }

    }
}
