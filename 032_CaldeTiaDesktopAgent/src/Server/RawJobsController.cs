using System;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using CaldeTia.Jobs;
using LZ4;
using Newtonsoft.Json;
using Selriza.Plugins;
using Selriza.Windows.Serialization;

namespace CaldeTia.Desktop.Server
{
    /// <summary>
    /// /API/RawJobs: the job comes and goes back as LZ4-wrapped ASCII XML in Base64, as
    /// CaldeTiaProxyServiceClient.SubmitRaw sends and reads it (a quoted JSON string).
    /// </summary>
    public class RawJobsController : ApiController
    {
        public HttpResponseMessage Post()
        {
            RawJob raw = JsonConvert.DeserializeObject<RawJob>(Request.Content.ReadAsStringAsync().Result);
            Job job = Xml.FromString<Job>(Encoding.ASCII.GetString(LZ4Codec.Unwrap(raw.GetRaw())));
            job.Id = ExecutionEnvironment.JobIndexCounter++;
            job = AgentServer.Execute(job);
            return AgentServer.Reply("\"" + Convert.ToBase64String(LZ4Codec.Wrap(Encoding.ASCII.GetBytes(Xml.ToString<Job>(job)))) + "\"");
        }
    }
}
