/*
 * Client for a remote job and file service reached over HTTP, kept as one shared instance that
 * holds the base URL and a compression flag. Jobs are posted as JSON, or as an LZ4-wrapped XML
 * payload, to an endpoint named after the posted type, and the server's answer is turned back into
 * a Job. Files move in chunks whose content is LZ4-wrapped: Download pulls chunks and writes each
 * at its offset, and Upload reads the local file and posts chunks. Most other calls build a URL
 * from the base URL, a fixed route and a path whose backslashes become "$", then read the reply as
 * a string or bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;
using System.ServiceModel.Web;
using CaldeTia.DataModel;
using Newtonsoft.Json;
using CaldeTia.Jobs;
using Selriza.Windows.Security.Crypt;
using LZ4;
using Selriza.Windows.Serialization;

namespace CaldeTia.DataServices.Client
{
    public class CaldeTiaProxyServiceClient
    {
        /// <summary>
        /// Backing delegate for DataTransferProgress; Download and Upload call it once after each
        /// chunk when at least one handler is attached.
        /// </summary>
        private TransferHandler transferProgress;

        /// <summary>
        /// Created on first read of Instance and then reused, so Url and Compressed set through
        /// Configure are seen by every caller of Instance.
        /// </summary>
        private static CaldeTiaProxyServiceClient _Instance;
        public static CaldeTiaProxyServiceClient Instance
        {
            get
            {
                if(_Instance == null)
                {
                    _Instance = new CaldeTiaProxyServiceClient();
                }
                return _Instance;
            }
        }
        /// <summary>
        /// When true, Post responses are read as GZip data before being turned into text (see
        /// ParseRaw); Configure(url) leaves it as it is.
        /// </summary>
        public bool Compressed
        {get; set;}
        public string Url
        {get; set;}

        public event TransferHandler DataTransferProgress
        {
            add
            {
                this.transferProgress += value;
            }
            remove
            {
                this.transferProgress -= value;
            }
        }

        /// <summary>
        /// Returns the same object so calls can chain, as in Instance.Configure(url,
        /// true).SubmitJob(job).
        /// </summary>
        public CaldeTiaProxyServiceClient Configure(string url, bool compressed)
        {
            this.Url = url;
            this.Compressed = compressed;
            return this;
        }

        public CaldeTiaProxyServiceClient Configure(string url)
        {
            this.Url = url;
            return this;
        }

        /// <summary>
        /// The job is serialized to XML, turned into ASCII bytes, LZ4-wrapped and posted inside a
        /// RawJob, so it goes to Url + "/API/RawJobs". The reply must be Base64 of an LZ4-wrapped
        /// XML Job; the returned Job is that decoded object, and its Status is set from the
        /// server-assigned Id.
        /// </summary>
        public Job SubmitRaw(Job job)
        {
            // A negative Id marks the job as not yet accepted; a negative Id in the reply is read
            // as a failed submission.
            job.Id = -1;
            byte[] buff = LZ4Codec.Wrap(Encoding.ASCII.GetBytes(Selriza.Windows.Serialization.Xml.ToString<Job>(job)));
            RawJob rj = new RawJob(buff);
            string id = this.PostRaw(rj);
            byte[] result = LZ4Codec.Unwrap(Convert.FromBase64String(id));
            job = Selriza.Windows.Serialization.Xml.FromString<Job>(Encoding.ASCII.GetString(result));
            if(job.Id < 0)
            {
                job.Status = JobStatus.SubmissionFailed;
            }
            else
            {
                job.Status = JobStatus.OnSubmitSuccess;
            }
            buff = null;
            result = null;
            return job;
        }
        
        /// <summary>
        /// Post fills job.Id from a plain numeric reply, for example "\"17\"" gives 17 and then
        /// OnSubmitSuccess, while a reply still at -1 gives SubmissionFailed. A reply containing
        /// "{" is taken as a full JSON Job and returned as sent, with no Status change here.
        /// </summary>
        public Job SubmitJob(Job job)
        {
            job.Id = -1;
            string id = this.Post(job);
            if(id.IndexOf("{") != -1)
            {
                job = JsonConvert.DeserializeObject<Job>(id);
                return job;
            }
            if(job.Id < 0)
            {
                job.Status = JobStatus.SubmissionFailed;
            }
            else
            {
                job.Status = JobStatus.OnSubmitSuccess;
            }
            return job;
        }

        public string GetRemoteVersion(string key)
        {
            return GetWebClient().DownloadString(this.Url + "/API/version/" + key);
        }
        
        /// <summary>
        /// The file name is encrypted for use in a URL before it becomes a path segment, and
        /// "/none" is added after it; the reply is read as a FileSourceInfo in JSON.
        /// </summary>
        public FileSourceInfo GetFileInfo(string filename)
        {
           filename = StringEncryption.EncryptForURL(filename,"URL_ENCRYPTION_KEY_PLACEHOLDER");
           var url = this.GetFullUrl(typeof(FileSourceInfo)) + "/" + filename + "/none";
           string str = GetWebClient().DownloadString(url);  
           return JsonConvert.DeserializeObject<FileSourceInfo>(str);
        }

        /// <summary>
        /// The request parameters travel as one query value: the text
        /// "class=…&amp;path=…&amp;pos=…&amp;len=…" is LZ4-wrapped and then Base64 encoded.
        /// </summary>
        public byte[] ReadRaw(string classname, string snahpshotpath, long pos, long part)
        {
            byte[] buf = Encoding.ASCII.GetBytes("class=" + classname + "&path=" + snahpshotpath + "&pos=" + pos + "&len=" + part);
            buf = LZ4Codec.Wrap(buf,0,int.MaxValue);
            // Swaps the Base64 characters that are special in URLs: '+' becomes '-', '/' becomes
            // '_' and '=' becomes '$'.
            string uri = Convert.ToBase64String(buf).Replace("+", "-").Replace("/", "_").Replace("=", "$");
            byte[] data = GetWebClient().DownloadData(this.Url + "/api/RawData/?id=" + uri);
            // An empty or null reply gives an empty array, not null.
            if(data != null && data.Length > 0)
            {
                return LZ4Codec.Unwrap(data, 0);
            }
            return new byte[0];
        }
        
        /// <summary>
        /// Sends one LZ4-wrapped chunk with only FileName, Start and Content set, so no Size or
        /// Encoding goes with it.
        /// </summary>
        public void WriteRaw(string file, long offset, byte[] buffer)
        {
            this.Post(this.Url + "/api/RawData/", new FileChunck() { FileName = file, Start = offset, Content = LZ4Codec.Wrap(buffer,0,int.MaxValue)});
        }

        /// <summary>
        /// Fetches with a CRC of 0 and unwraps the LZ4 data; unlike ReadRaw, an empty reply gives
        /// null here.
        /// </summary>
        public byte[] DonwloadRaw(string filename, long start, int count)
        {
            byte[] data = this.DonwloadRawFlat(filename, start, count, 0UL);
            if(data != null && data.Length > 0)
            {
                return LZ4Codec.Unwrap(data);
            }
            return null;
        }

        public byte[] DonwloadRawFlat(string filename, long start, int count, ulong crc)
        {
            // Backslashes become "$" so the whole path fits in one URL segment, e.g.
            // "C:\data\a.bin" becomes "C:$data$a.bin".
            string url = this.Url + "/api/fs/RawData/" + filename.Replace(@"\", "$") + "/" + start.ToString()+ "/" + count.ToString() + "/" + crc.ToString();
            return GetWebClient().DownloadData(url);
        }

        /// <summary>
        /// Uses the StreamCollector route with start and count both 0 for one file;
        /// DisconnectAllRaw sends 0 in place of the file name as well.
        /// </summary>
        public void DisconnectRaw(string filename)
        {
            string url = this.Url + "/api/fs/StreamCollector/" + filename.Replace(@"\", "$") + "/" + 0.ToString()+ "/" + 0.ToString();
            GetWebClient().DownloadString(url);
        }

        public void DisconnectAllRaw()
        {
            string url = this.Url + "/api/fs/StreamCollector/" + 0.ToString() + "/" + 0.ToString() + "/" + 0.ToString();
            GetWebClient().DownloadString(url);
        }

        public byte[] GetCRCData(string filename)
        {
            string url = this.Url + "/api/FileCRC/" + filename.Replace(@"\", "$");
            return GetWebClient().DownloadData(url);
        }

        /// <summary>
        /// The file is pulled in fixed-size chunks. The loop ends when the server returns no chunk,
        /// or when a chunk reports End equal to the total Size.
        /// </summary>
        public void Download(string filename, string local)
        {
            long start = 0;
            long total = 0;
            long totalUncompressed = 0;
            bool c = true;
            while(c)
            {
                FileChunck fc = this.DonwloadChunck(filename,start,FileChunck.COUNT_32MB);
                if(fc == null)
                {
                    break;
                }
                // total counts compressed bytes received and totalUncompressed counts bytes
                // written; both go to progress handlers along with the file size.
                total+=fc.Content.Length;
                fc.Content =  LZ4Codec.Unwrap(fc.Content);
                totalUncompressed+=fc.Content.Length;
                // The file is reopened for each chunk and written at its offset. The first chunk
                // truncates any older file, and later chunks open it without truncating.
                using (FileStream fs = new FileStream(local, start == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fs.Seek(start, SeekOrigin.Begin);
                    fs.Write(fc.Content, 0, fc.Content.Length);
                }
                if(transferProgress != null)
                {
                   transferProgress(local,total,totalUncompressed,fc.Size);
                }
                if(fc.Size == fc.End)
                {
                    break;
                }
                // The next offset moves by the full chunk size, not by the length of the content
                // just received.
                start+=FileChunck.COUNT_32MB;
            }
        }

        public FileChunck DonwloadChunck(string filename, long start, int count)
        {
            string url = this.Url + "/api/fs/FileChunck/" + filename.Replace(@"\", "$") + "/" + start.ToString()+ "/" + count.ToString();
            return JsonConvert.DeserializeObject<FileChunck>(GetWebClient().DownloadString(url));
        }

        public void Upload(string localfile, string remotefile)
        {
            Upload(localfile, remotefile, Encoding.Default);
        }

        /// <summary>
        /// A missing local file is ignored with no error. The file is sent in chunks, each
        /// LZ4-wrapped and posted with its start offset, the total file size and the encoding name.
        /// </summary>
        public void Upload(string localfile, string remotefile, Encoding encoding)
        {
            if(!File.Exists(localfile))
            {
                return;
            }
            long fileSize = new FileInfo(localfile).Length;
            using (StreamReader sr = new StreamReader(localfile, encoding))
            {
                using (BinaryReader br = new BinaryReader(sr.BaseStream))
                {
                    long total = 0;
                    long totalTransmited = 0;
                    long unsended = fileSize;
                    long start = 0;
                    byte[] buffer = new byte[FileChunck.COUNT_32MB];
                    // With chunk size C, a file of 2C+5 bytes is read as C, C and then 5 bytes,
                    // because the buffer shrinks to the remaining length for the last chunk.
                    while(unsended > 0)
                    {
                        if(unsended < FileChunck.COUNT_32MB)
                        {
                            buffer = new byte[unsended];
                        }
                        br.Read(buffer, 0, buffer.Length);
                        total+=buffer.Length;
                        byte[] code = LZ4Codec.Wrap(buffer, 0, int.MaxValue);
                        FileChunck fc = new FileChunck()
                        {
                            Content = code,
                            FileName = remotefile,
                            Size = fileSize,
                            Start = start,
                            Encoding = encoding.ToString()
                        };
                        this.Post(this.Url + "/api/FileChunck/",fc);
                        totalTransmited+=fc.Content.Length;
                        // The next chunk starts where the bytes read so far end, so offsets refer
                        // to the uncompressed file.
                        start = total;
                        if(transferProgress != null)
                        {
                           transferProgress(remotefile,totalTransmited,total,fileSize);
                        }
                        unsended-=buffer.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Posts one chunk at the given offset with a fixed encoding name; Size is not set, and no
        /// progress is reported.
        /// </summary>
        public void Upload(string remotefile, byte[] buff, long start)
        {
            FileChunck fc = new FileChunck()
            {
                Content = LZ4Codec.Wrap(buff, 0, int.MaxValue),
                FileName = remotefile,
                Start = start,
                Encoding = "System.Text.DefaultEncoding"
            };
            this.Post(this.Url + "/api/FileChunck/",fc);
        }
        
        public List<Drive> GetDriveRoots()
        {
            string url = this.Url + "/api/filesystem/";
            return JsonConvert.DeserializeObject<List<Drive>>(GetWebClient().DownloadString(url));
        }

        public List<string> GetChildFolders(string parentfolder)
        {
            string url = this.Url + "/api/filesystem/" + parentfolder.Replace(@"\", "$");
            return JsonConvert.DeserializeObject<List<string>>(GetWebClient().DownloadString(url));
        }

        /// <summary>
        /// TouchFolder, CreateFolder and DeleteFile use the same filesystem route with an action
        /// suffix, and return the reply text with its double quotes removed.
        /// </summary>
        public string TouchFolder(string folder)
        {
            string url = this.Url + "/api/filesystem/" + folder.Replace(@"\", "$") + "/touch";
            return this.Unquote(GetWebClient().DownloadString(url));
        }
        
        public string CreateFolder(string folder)
        {
            string url = this.Url + "/api/filesystem/" + folder.Replace(@"\", "$") + "/create";
            return this.Unquote(GetWebClient().DownloadString(url));
        }
        
        public string DeleteFile(string file)
        {
            string url = this.Url + "/api/filesystem/" + file.Replace(@"\", "$") + "/deletefile";
            return this.Unquote(GetWebClient().DownloadString(url));
        }
        
        /// <summary>
        /// Only sends a GET to the MemState route; the reply is discarded.
        /// </summary>
        public void Recollect()
        {
            string url = this.Url + "/api/MemState/";
            ProxyWebClient w = GetWebClient();
            w.DownloadString(url);
        }

        /// <summary>
        /// The target URL comes from the object's type, e.g. a Job goes to Url + "/API/Jobs".
        /// </summary>
        private string Post(object obj)
        {
            return this.Post(GetFullUrl(obj.GetType()), obj);
        }
        
        private string PostRaw(object obj)
        {
            return this.PostRaw(GetFullUrl(obj.GetType()), obj);
        }
        private string PostRaw(string url, object obj)
        {
            // This is a static setting, so it changes the error-response limit for every
            // HttpWebRequest in the process, not just this one.
            HttpWebRequest.DefaultMaximumErrorResponseLength = int.MaxValue;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "text/json";
            request.Method = "POST";
            // Uses the largest possible timeout, so a slow server is waited on instead of failing
            // after the default timeout.
            request.Timeout = int.MaxValue;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(JsonConvert.SerializeObject(obj));
                streamWriter.Flush();
                streamWriter.Close();
            }

            var response = (HttpWebResponse)request.GetResponse();
            byte[] buffallout;
            using (BinaryReader rdr = new BinaryReader(response.GetResponseStream()))
            {
                using (MemoryStream collected = new MemoryStream())
                {
                    byte[] b = new byte[4096];
                    int r = rdr.Read(b, 0, b.Length);
                    // Reads the response 4096 bytes at a time until Read returns 0, gathering the
                    // whole body in memory.
                    while (r != 0)
                    {
                        collected.Write(b, 0, r);
                        r = rdr.Read(b, 0, b.Length);
                    }
                    buffallout = collected.ToArray();
                }
            }
            // Drops the first and last bytes of the body, for example the quotes around a JSON
            // string, so "\"QUJD\"" yields QUJD for the Base64 decode in SubmitRaw.
            return Encoding.ASCII.GetString(buffallout, 1, buffallout.Length - 2);
        }
        private string Post(string url , object obj)
        {
            HttpWebRequest.DefaultMaximumErrorResponseLength = int.MaxValue;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "text/json";
            request.Method = "POST";
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(JsonConvert.SerializeObject(obj));
                streamWriter.Flush();
                streamWriter.Close();
            }

            var response = (HttpWebResponse)request.GetResponse();
            byte[] buffallout;
            using (BinaryReader rdr = new BinaryReader(response.GetResponseStream()))
            {
                using (MemoryStream collected = new MemoryStream())
                {
                    byte[] b = new byte[4096];
                    int r = rdr.Read(b, 0, b.Length);
                    while (r != 0)
                    {
                        collected.Write(b, 0, r);
                        r = rdr.Read(b, 0, b.Length);
                    }
                    buffallout = collected.ToArray();
                }
            }
            // With Compressed set, the body is GZip-decoded first; the text is then read as UTF-8
            // either way.
            string raw = ParseRaw(buffallout);
            // Text containing "{" is treated as a JSON object and passed back without change.
            if(raw.IndexOf("{") != -1)
            {
                return raw;
            }
            string finaleRaw = string.Empty;
            // For a Job, the reply must be a quoted or bare integer; it is stored into the posted
            // Job's Id, and Int32.Parse throws if it is not a number. For other types, an empty
            // string is returned.
            if(!string.IsNullOrEmpty(raw) && obj is Job)
            {
                finaleRaw = raw.Replace("\"", string.Empty);
                ((Job)obj).Id = Int32.Parse(finaleRaw);
            }
            return finaleRaw;
        }

        /// <summary>
        /// Removes every double quote, not just the outer pair: "\"a\"b\"" becomes "ab".
        /// </summary>
        public string Unquote(string text)
        {
            return text.Replace("\"",string.Empty);
        }

        /// <summary>
        /// Appends the type name plus "s", e.g. FileSourceInfo gives Url + "/API/FileSourceInfos".
        /// </summary>
        private string GetFullUrl(Type type)
        {
            return this.Url + "/API/" + type.Name + "s";
        }

        /// <summary>
        /// A new client is made for each call, with UTF-8 used for string downloads.
        /// </summary>
        private ProxyWebClient GetWebClient()
        {
            return new ProxyWebClient { Encoding = Encoding.UTF8 };
        }

        /// <summary>
        /// Returns the GZip-decoded bytes when Compressed is set, or otherwise the input array
        /// itself.
        /// </summary>
        private byte[] Unpack(byte[] data)
        {
            if(Compressed)
            {
                using (MemoryStream memory = new MemoryStream(data))
                {
                    using (var zip = new GZipStream(memory, CompressionMode.Decompress))
                    {
                        using (var outp = new MemoryStream())
                        {
                            zip.CopyTo(outp);
                            return outp.ToArray();
                        }
                    }
                }
            }
            return data;
        }

        private string ParseRaw(byte[] data)
        {
            if(Compressed)
            {
                using (MemoryStream memory = new MemoryStream(data))
                {
                    using (var zip = new GZipStream(memory, CompressionMode.Decompress))
                    {
                        using (var outp = new MemoryStream())
                        {
                            zip.CopyTo(outp);
                            byte[] dataFlat = outp.ToArray();
                            return Encoding.UTF8.GetString(dataFlat);
                        }
                    }
                }
            }
            else
            {
                return Encoding.UTF8.GetString(data);
            }
        }

        /// <summary>
        /// Downloads the text directly when Compressed is false; otherwise it downloads the bytes
        /// and decodes them through ParseRaw.
        /// </summary>
        private string GetRawData(Uri url)
        {
            if(!Compressed)
            {
                return GetWebClient().DownloadString(url);
            }
            else
            {
                return ParseRaw(GetWebClient().DownloadData(url));
            }
        }
       
    }
}
