/*
 * Base for restore workers. WorkPackage parses a RestoreOperation from the operation's Package
 * XML, finds the source folder and waits until no other source holds a lock on it. It then locks
 * the folder, runs the subclass's Restore and unlocks the folder afterwards. Disaster-recovery
 * restores write the updated RestoreOperation back into the task; other restores build a result
 * mail with CreateResultMail, ResolveHeader and ResolveVars and queue it. SendError also stores
 * the message in RestoreOperation.Error, which decides the mail's subject and which body template
 * is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using Selriza.Windows.Serialization;

using CaldeTia.Localization.Helpers;
using CaldeTia.IO;
using CaldeTia.DataServices.Client;
using CaldeTia.DataModel;
using System.Threading;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Restore
{
  //Restores a virtual machine from an exported folder
  public  abstract class BaseRestorePackageWorker : GenericPackageTargetWorker
  {
    /// <summary>
    /// Set by WorkPackage before Restore is called, so subclasses can read it.
    /// </summary>
    public string SourceFolder = string.Empty;
    public RestoreOperation RestoreOperation;

    public abstract bool Restore();

    public override bool WorkPackage()
    {
      Operation.Result.Start = DateTime.Now;

      RestoreOperation = Xml.FromString<RestoreOperation>(Operation.Package);
      // Clearing Error means that leftover error text in the package does not mark this run as
      // failed. It also gives the Error.Length checks in CreateResultMail a non-null string to
      // work with.
      RestoreOperation.Error = string.Empty;
      RestoreOperation.Start = DateTime.Now;

      // For file restores, the folder of the first listed disk is used. For example, a VDiskFile
      // of D:\exp\vm1\disk.vhd gives D:\exp\vm1.
      if (RestoreOperation.FileNames != null && RestoreOperation.FileNames.Count > 0)
        SourceFolder = Path.GetDirectoryName(RestoreOperation.FileNames[0].VDiskFile);
      else
        SourceFolder = RestoreOperation.SourceFolder;

      this.SendMessage("Restore source folder set at " + SourceFolder);

      // Leaves the loop when this worker's own lock source already holds the folder or when the
      // folder is unlocked. While another source holds it, the loop sleeps five minutes per check,
      // with no limit on how long it waits.
      while (!CaldeTia.IO.Helpers.FolderIsLockedBySource(SourceFolder, "RestorePackageWorker"))
      {
        //Needs to know if the folder is locked, but not by itself.
        if (CaldeTia.IO.Helpers.FolderIsLocked(SourceFolder))
        {
          this.SendMessage("Waiting for target folder to become unlocked by " + CaldeTia.IO.Helpers.GetLockSource(SourceFolder));

          Thread.Sleep(new TimeSpan(0, 5, 0));
        }
        else
          break;
      }

      CaldeTia.IO.Helpers.LockFolder(SourceFolder, "RestorePackageWorker");

      // Restore's return value is ignored; only exceptions, or errors recorded through SendError,
      // count as failure.
      try
      { this.Restore(); }
      catch (Exception ex)
      {
        RestoreOperation.Error = ex.Message;
        Operation.FailMessage = ex.Message;
        this.SendError(ex.Message);
      }

      // Runs after the catch, so the lock is released even when Restore throws.
      CaldeTia.IO.Helpers.UnLockFolder(SourceFolder);

      RestoreOperation.End = DateTime.Now;
      Operation.Result.End = DateTime.Now;

      // Disaster-recovery runs persist the updated restore data in the task instead of sending a
      // mail here.
      if (RestoreOperation.IsDisasterRecovery)
      {
        this.Operation.Package = Xml.ToString(RestoreOperation);
        CaldeTiaServiceClient.Instance.UpdateTask(this.Operation);
      }
      else
        this.SendResultMail();

      this.SendMessage("Restore operatione completed in " + (RestoreOperation.End - RestoreOperation.Start).ToElapsed());

      // Returns the machine to Open once the restore is finished.
      if (this.Machine != null)
      {
        this.Machine.SetState(VMachineStatusType.Open);
        this.SaveMachine();
      }

      return true;
    }

    protected void SendResultMail()
    {
      PendingMail mail = this.CreateResultMail();

      if (mail != null)
        CaldeTiaServiceClient.Instance.EnqueueEmail(mail);
    }

    /// <summary>
    /// Returns null when no default mail server exists. Otherwise the body is the header, then one
    /// data block chosen by restore mode (whole machine or listed files) and by whether Error is
    /// set, then the footer.
    /// </summary>
    protected PendingMail CreateResultMail()
    {
      PendingMail mail = new PendingMail();

      // Template variables are read with the indexer, so a missing RESTORE_* key throws.
      Dictionary<string, string> vars = CaldeTiaServiceClient.Instance.GetVariables().ToDictionary(x => x.Key, x => x.Value);
      mail.Server = CaldeTiaServiceClient.Instance.GetDefaultMailServer();

      if (mail.Server == null)
        return null;

      if (string.IsNullOrEmpty(this.RestoreOperation.Error))
        mail.Subject = "[SUCCESSFUL]";
      else
        mail.Subject = "[FAILED]";

      mail.Subject += " CaldeTia - Restore Report - " + CaldeTiaServiceClient.Instance.GetLicenseData().UserCompany + " on " + Environment.MachineName;
      mail.To.AddRange(mail.Server.GetAllRecipients());

      StringBuilder builder = new StringBuilder();

      builder.Append(this.ResolveHeader(this.RestoreOperation, InstanceConfig.RunningVersion, vars["RESTORE_MAIL_TEMPLATE_HEADER"]));

      if (this.RestoreOperation.FileNames == null || this.RestoreOperation.FileNames.Count == 0)
      {
        // Error.Length requires a non-null Error, which the reset in WorkPackage provides.
        if (this.RestoreOperation.Error.Length == 0)
          builder.Append(this.ResolveVars(this.RestoreOperation, vars["RESTORE_MACHINE_DATA"], this.RestoreOperation.Error));
        else
          builder.Append(this.ResolveVars(this.RestoreOperation, vars["RESTORE_MACHINE_DATA_FAIL"], this.RestoreOperation.Error));
      }
      else
      {
        if (this.RestoreOperation.Error.Length == 0)
          builder.Append(this.ResolveVars(this.RestoreOperation, vars["RESTORE_FILES_DATA"], this.RestoreOperation.Error));
        else
          builder.Append(this.ResolveVars(this.RestoreOperation, vars["RESTORE_FILES_DATA_FAIL"], this.RestoreOperation.Error));
      }

      builder.Append(vars["RESTORE_MAIL_TEMPLATE_FOOTER"]);

      mail.Body = builder.ToString();

      return mail;
    }

    protected string ResolveVars(RestoreOperation operation, string text, string error)
    {
      text = text.Replace("@error", error);

      text = text.Replace("@machine", operation.TargetMachine);

      if (this.Machine != null)
      {
        text = text.Replace("@host", CaldeTiaServiceClient.Instance.GetInfrastructureNode(this.Machine.ParentID).Name);
        text = text.Replace("@technology", this.Machine.ParentTechnology.ToString());
      }
      else
      {
        text = text.Replace("@host", "--");
        text = text.Replace("@technology", "--");
      }

      text = text.Replace("@folder", operation.TargetFolder);

      // If any exception occurs here, both placeholders are removed instead.
      try
      {
        text = text.Replace("@pool", string.IsNullOrEmpty(operation.TargetPool) ? "(Default)" : operation.TargetPool);
        text = text.Replace("@storage", operation.TargetDatastore);
      }
      catch
      {
        text = text.Replace("@pool", string.Empty);
        text = text.Replace("@storage", string.Empty);
      }

      // The "#,###" format prints nothing for zero, so a RealCount of 0 gives "", while 1234 gives
      // "1,234".
      text = text.Replace("@files", operation.RealCount.ToString("#,###"));
      text = text.Replace("@elapsed", UserDataPresenter.GetTimeLapse(operation.End - operation.Start));

      return text;
    }

    /// <summary>
    /// Fills in the runner details, the restore start and end times, the version and the restore
    /// mode. An empty file list is treated as a full-machine restore.
    /// </summary>
    protected string ResolveHeader(RestoreOperation operation, string version, string text)
    {
      text = text.Replace("@runnermachine", Environment.MachineName);
      text = text.Replace("@runneros", Environment.OSVersion.ToString());
      text = text.Replace("@runneruser", Environment.UserDomainName + "\\" + Environment.UserName);
      text = text.Replace("@currentdate", DateTime.Now.ToString("dd/MM/yyyy") + " " + DateTime.Now.ToString("HH:mm"));

      text = text.Replace("@restorestartdate", operation.Start.ToString("dd/MM/yyyy"));
      text = text.Replace("@restorestarttime", operation.Start.ToString("HH:mm"));

      text = text.Replace("@restoreenddate", operation.End.ToString("dd/MM/yyyy"));
      text = text.Replace("@restoreendtime", operation.End.ToString("HH:mm"));

      text = text.Replace("@executorversion", version);

      if (operation.FileNames == null || operation.FileNames.Count == 0)
      {
        text = text.Replace("@restoremode", "Full Machine");
        text = text.Replace("@filescount", "--");
      }
      else
      {
        text = text.Replace("@restoremode", "Extract Files");
        text = text.Replace("@filescount", operation.FileNames.Count.ToString("#,###"));
      }

      return text;
    }

    /// <summary>
    /// While this worker runs, the machine is reported with the Restoring status.
    /// </summary>
    protected override VMachineStatusType GetOperationMachineStatus()
    { return VMachineStatusType.Restoring; }

    /// <summary>
    /// RestoreOperation can still be null if an error is sent before the package is parsed, so the
    /// check comes before the base call.
    /// </summary>
    public override void SendError(string errortext)
    {
      if (this.RestoreOperation != null)
        this.RestoreOperation.Error = errortext;

      base.SendError(errortext);
    }
  }
}
