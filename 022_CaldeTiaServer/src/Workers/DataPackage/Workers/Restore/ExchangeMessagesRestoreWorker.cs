/*
 * Restores selected mailbox folders and messages from an EDB database on a backup virtual disk
 * into a newly created PST file. The flow deserializes MailRestoreData from the operation package,
 * mounts the disk and creates the PST. It then loads the mailbox structure and, for each requested
 * folder path, creates PST folders under a fixed root folder and copies their messages. A finally
 * block disposes the PST and calls Finish, which unmounts the disks and sets the machine Online.
 * The fields carry state between these calls, and a single EDBFileRequest is changed in place for
 * each folder and attachment.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Aspose.Email.Mail;
using Aspose.Email.Outlook;
using Aspose.Email.Outlook.Pst;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Exchange;
using CaldeTia.DataServices.Client;
using CaldeTia.IO;

#endregion

namespace CaldeTia.Server.Workers.DataPackage.Workers.Restore {
    public class ExchangeMessagesRestoreWorker : GenericPackageTargetWorker {
        /// <summary>
        /// This folder is named after the mailbox slug inside Operation.WorkFolder, and it holds
        /// the PST and any files extracted during the restore.
        /// </summary>
        private string _workPath = string.Empty;
        /// <summary>
        /// MountRequiredDisks fills this list, and Finish passes it to UnmountDrives.
        /// </summary>
        private List<NetworkShare> _mountedDisks;


        /// <summary>
        /// The flag stays true unless some folder path contains a "true;" segment, which means the
        /// user selected specific folders.
        /// </summary>
        private bool _extractAll = true;

        /// <summary>
        /// Each newly created folder adds this progress step to _Perc.
        /// </summary>
        private int _stepPerc;
        private int _Perc = 0;

        private int _badFilesCounter = 0;

        /// <summary>
        /// This field holds the last sender or recipient address handled, so that restore errors
        /// can name it.
        /// </summary>
        private string _lastMail=string.Empty;


        public override bool WorkPackage() {
            bool succesful = false;
            VMailStructure vStructure = null;

            // Returning true here ends the job without mounting anything.
            if (string.IsNullOrEmpty(Operation.Package)) {
                SendMessage("Request package is empty. Cancelling job.");
                return true;
            }
            SendMessage("Extracting request package from operation job.");
            //We have a package, extract source request
            var data = Serialization.FromString<MailRestoreData>(Operation.Package);

            if (data.Folders.Count == 0 && data.Messages.Count == 0) {
                SendMessage("No folders or messages found in package request. Cancelling job.");
                return true;
            }
            //Set the extraction path based on user, we can already connect to an running extraction for same user.
            _workPath = Path.Combine(Operation.WorkFolder, data.Mailbox.PurgedName.ToSlug());
            SendMessage("Extraction work path set to " + _workPath + ".");

            var request = new EDBFileRequest(data.Root) {
                WorkFolder = _workPath
            };

            // A failed mount or PST creation returns false before the try block, so Finish is not
            // reached on these exits.
            if (!MountRequiredDisks(data)) {
                return succesful;
            }
            var pst = CreatePST(data.Mailbox);
            if (pst == null) {
                return succesful;
            }
            try {
            SendMessage("Retrieving mailboxes root items.");
            vStructure = CaldeTiaServiceClient.Instance.GetEDBMailBoxes(request);

            SendMessage("Creating folders structure for selected mailboxes.");


            // Integer division: with 3 folder paths each step is 33, so progress tops out at 99.
            // Reached only when at least one message id was requested, data.Folders can still be
            // empty, in which case no folder step is added.
            _stepPerc = data.Folders.Count > 0 ? 100 / data.Folders.Count : 0;
            pst.RootFolder.AddSubFolder("CaldeTia Mailbox Restore");

            foreach(var fid in data.Folders) {
                // Folder paths are ';'-separated "id/flag" segments, and a segment flagged true
                // marks a specific user selection.
                if(fid.ToLower().IndexOf("true;") != -1) {
                    _extractAll = false;
                }
            }
            if(_extractAll) {
                SendMessage("No specific folder selected inside mailbox. Extracting everything.");
            } else {
                SendMessage("Folders have been selected inside structure. Only specifically selected folders will contain messages.");
            }

            foreach(var fid in data.Folders) {
                RestoreFolder(pst, fid, data, vStructure, request);
            }

            SendMessage(MessageType.TRACE, "Restore loop completed.", _Perc, true);


            succesful = true;
            } finally {
            // Runs even when the restore throws; the exception still propagates after the PST is
            // disposed and the disks are unmounted.
            pst.Dispose();
            Finish(succesful, request);
            }
            return succesful;
        }

        private PersonalStorage CreatePST(VMailBox box) {
            // Path.Combine returns _workPath unchanged when _workPath is already rooted.
            var wpath = Path.Combine(Operation.WorkFolder, _workPath);
            IO.Helpers.EnsureFolder(wpath);
            wpath = Path.Combine(wpath, box.PurgedName.ToSlug() + ".pst");
            // Any previous PST is deleted so that each run writes a fresh file. If the delete
            // fails, null is returned and the job ends with false.
            if (File.Exists(wpath)) {
                try {
                    File.Delete(wpath);
                } catch (Exception e) {
                    SendMessage(MessageType.ERROR, "Could not delete previous pst file. Error was : " + e.ToStringComplete());
                    return null;
                }
            }
            SendMessage("Creating Personal Storage file " + wpath);
            // The PST is created in Unicode format.
            return PersonalStorage.Create(wpath, FileFormatVersion.Unicode);
        }

        private void RestoreFolder(PersonalStorage pst, string folderidpath, MailRestoreData data, VMailStructure structure, EDBFileRequest request) {

            // Segments run from the mailbox root down to the target folder. For example,
            // "12/false;34/true;" splits into "12/false", "34/true" and "", and the empty segment
            // ends the walk.
            var path = folderidpath.Split(';');

            FolderInfo current = pst.RootFolder.GetSubFolder("CaldeTia Mailbox Restore");
            foreach (var folder_id in path) {
                if (string.IsNullOrEmpty(folder_id)) {
                    return;
                }
                var fid = folder_id.Split('/')[0];
                var userext = false;
                // Every non-empty segment must contain a '/' for index 1 to exist.
                if (folder_id.Split('/')[1].ToLower() == "true") {
                    userext = true;
                }
                var xmlFolder = structure.Folders.Where(x => x.Id == fid).FirstOrDefault();
                // A PST folder that already exists is descended into without restoring messages
                // again. For example, paths "A;B" and "A;C" fill A only on the first path.
                var pstFolder = current.GetSubFolder(xmlFolder.Name);
                if (pstFolder != null) {
                    current = pstFolder;
                    continue;
                }
                SendMessage("Creating folder [" + xmlFolder.Name + "].");
                current = current.AddSubFolder(xmlFolder.Name);


                RestoreMessages(current, xmlFolder, data, structure, request, userext);
                SendMessage(MessageType.TRACE, "Folder  [" + xmlFolder.Name + "] succesfully restored", _Perc, true);
                // Progress advances once for each newly created folder, not once for each path.
                _Perc += _stepPerc;
            }
        }

        private void RestoreMessages(FolderInfo folder, VMailFolder mailfolder, MailRestoreData data, VMailStructure structure, EDBFileRequest request,bool userrequested) {
            // The shared request is repointed to this folder's table and id before its messages
            // are listed.
            request.TableCode = mailfolder.TableCode;
            request.Id = mailfolder.Id;

            var counter = 0;
            var baseTime = DateTime.Now;
            var messages = CaldeTiaServiceClient.Instance.GetEDBMailMessages(request);

            SendMessage(messages.Count.ToString("#,##0") + " base messages found inside [" + folder.DisplayName + "].");
            // If any requested message id is in this folder, only the requested ids are restored.
            // Otherwise the whole folder is copied when its segment is flagged or when everything
            // is being extracted.
            if(data.Messages.Intersect(messages.Select(x=>x.Id)).Any()) {
                SendMessage("Restoring " + data.Messages.Count.ToString("#,##0") + " selected messages inside folder [" + folder.DisplayName + "].");
                foreach(var id in data.Messages) {
                    var current = messages.Where(x => x.Id == id).FirstOrDefault();
                    if(current != null) {
                        try {
                            RestoreMessage(current, folder, request);
                        } catch(Exception ex) {
                            SendMessage("Could not restore message with id " + id + ". Error was : " + ex.ToStringComplete(true));
                            continue;
                        }

                        counter++;
                        // A progress message goes out every 1000 restored messages or once more
                        // than ten minutes have passed since the last one. For example, message
                        // 1000 reports, and message 1500 reports if eleven minutes have passed,
                        // which also resets the timer.
                        if(counter%1000 != 0) {
                            var timelapse = DateTime.Now.Subtract(baseTime);
                            if(timelapse.TotalMinutes <= 10) {
                                continue;
                            }
                        }
                        SendMessage("Restoring all messages inside folder [" + folder.DisplayName + "]. " + counter.ToString("#,##0") + " restored so far.", true);
                        baseTime = DateTime.Now;
                    }
                }
            } else {
                if(userrequested || _extractAll) {
                    SendMessage("Restoring all " + messages.Count.ToString("#,##0") + " messages inside folder [" + folder.DisplayName + "].");
                    foreach(var message in messages) {
                        try {
                            RestoreMessage(message, folder, request);
                        } catch(Exception ex) {
                            SendMessage("Could not restore message with id " + message.Id + " (" + _lastMail + "). Error was : " + ex.ToStringComplete(true));
                            continue;
                        }
                        counter++;
                        if(counter%1000 != 0) {
                            var timelapse = DateTime.Now.Subtract(baseTime);
                            if(timelapse.TotalMinutes <= 10) {
                                continue;
                            }
                        }
                        SendMessage("Restoring all messages inside folder [" + folder.DisplayName + "]. " + counter.ToString("#,##0") + " restored so far.", true);
                        baseTime = DateTime.Now;
                    }
                }
            }
            // After each folder, all subfolders and all non-.pst files in the work path are
            // deleted, and only the PST is kept.
            var files = Directory.GetDirectories(_workPath);
            foreach(var pfile in files) {
                IO.Helpers.DropFolder(pfile);
            }
            files = Directory.GetFiles(_workPath);
            foreach(var pfile in files) {
                if(Path.GetExtension(pfile) != ".pst") {
                    File.Delete(pfile);
                }
            }
        }

        private void RestoreMessage(VMailMessage vmail, FolderInfo folder, EDBFileRequest request) {
            // The value is cleared first so that a failure reports an address from this message
            // and not from the previous one.
            _lastMail = string.Empty;
            vmail = CaldeTiaServiceClient.Instance.GetEDBMessageDetails(request, vmail);
            vmail.Fix("norestore@norestore.com");
            // This returns normally, so the caller still counts the message as restored.
            if (string.IsNullOrEmpty(vmail.Body) && string.IsNullOrEmpty(vmail.HTMLBody) && string.IsNullOrEmpty(vmail.Subject)) {
                SendWarning("Message id " + vmail.BodyId + " has no body and no subject. Skipping restore step.");
                return;
            }
            var message = new MailMessage() {
                Subject = vmail.Subject

            };
            // Only plain text and HTML set a body; any other format keeps just the subject,
            // headers and addresses.
            switch (vmail.Format) {
                case MessageFormat.PlainText:
                    message.Body = vmail.Body;
                    break;
                case  MessageFormat.Html:
                    message.HtmlBody = vmail.HTMLBody;
                    break;
            }
            _lastMail = vmail.From.ToString();
            message.Date = vmail.Date;

            message.From = new MailAddress(vmail.From.Address,vmail.From.Display);

            foreach(var head in vmail.Header){
                // CRLF is removed from header values so folded headers become single-line values.
                message.Headers.Add(head.Key, head.Value.Replace("\r\n", string.Empty));
            }

            foreach (var vto in vmail.To) {
                if (!string.IsNullOrEmpty(vto.Address)) {
                    //Message is sent to a bad mail format?
                    _lastMail = "to:" + vto.ToString();
                    message.To.Add(new MailAddress(vto.Address, vto.Display));
                }
            }
            if (vmail.Cc != null) {
                foreach(var vto in vmail.Cc) {
                    if (!string.IsNullOrEmpty(vto.Address)) {
                        //Message is sent to a bad mail format?
                        _lastMail = "cc:" + vto.ToString();
                        message.CC.Add(new MailAddress(vto.Address, vto.Display));
                    }
                }
            }

            if (vmail.HasAttachments) {
                //Download attachments.
                foreach (var attach in vmail.Attachments) {
                    // request.Id is reused for each attachment, so afterwards it holds the last
                    // attachment's id rather than the folder id.
                    request.Id = attach.Id;
                    if (!string.IsNullOrEmpty(attach.Filename)) {
                        var path = CaldeTiaServiceClient.Instance.ExtractEDBMessageAttachment(request);
                        if (string.IsNullOrEmpty(path)) {
                            SendWarning("Attachment inside edb found as empty. Skipping attach.");
                        } else {
                            // Only extracted files that exist on disk are attached; a path that is
                            // empty or missing adds nothing.
                            if (!string.IsNullOrEmpty(path) && File.Exists(path)) {
                                message.AddAttachment(new Attachment(path));
                            }
                        }
                    }
                }
            }

            //Add the message
            folder.AddMessage(MapiMessage.FromMailMessage(message));
            // The MailMessage is disposed after its MAPI copy has been added to the folder.
            message.Dispose();
            
        }

        /// <summary>
        /// Finish returns its argument unchanged, so callers get the same success value they passed
        /// in.
        /// </summary>
        private bool Finish(bool succesful, EDBFileRequest request) {
            //Dismount drive.
            SendMessage("Submitting unmount job for disk  " + request.VirtualDiskFileName);
            CaldeTiaServiceClient.Instance.UnmountDrives(_mountedDisks);
            Machine.SetState(VMachineStatusType.Online);
            SaveMachine();
            return succesful;
        }

        private bool MountRequiredDisks(MailRestoreData data) {
            //Before doing anything, mount the selected disk.
            SendMessage("Requesting mount for disk " + data.Root.VDiskFile);
            _mountedDisks = CaldeTiaServiceClient.Instance.GetOrMountVirtualDisk(Operation.ParentID, data.Root.VDiskFile, data.Root.GetPartitionIndex());
            var count = 0;
            // If no disk is mounted yet, the code waits 60 seconds between requests and gives up
            // once the counter passes five, which is about six minutes of waiting.
            while (_mountedDisks.Count == 0) {
                Thread.Sleep(new TimeSpan(0, 0, 60));
                _mountedDisks = CaldeTiaServiceClient.Instance.GetOrMountVirtualDisk(Operation.ParentID, data.Root.VDiskFile, data.Root.GetPartitionIndex());
                count++;
                if (count > 5) {
                    break;
                }
            }

            if (count > 5) {
                SendMessage("Mount request timed out. Restore will retry on next round.");
                return false;
            }
            SendMessage("Mount request accepted on drive(s): " + string.Join(",", _mountedDisks.Select(x => x.Letter).ToArray()) + ".");
            return true;
        }

        /// <summary>
        /// The operation reports OnBooting as the machine status, and Finish sets the machine back
        /// to Online.
        /// </summary>
        protected override VMachineStatusType GetOperationMachineStatus() {
            return VMachineStatusType.OnBooting;
        }


    }
}
