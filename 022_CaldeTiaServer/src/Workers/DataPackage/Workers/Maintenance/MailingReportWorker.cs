/*
 * Builds one report mail that summarises completed cloud, merge and disaster-recovery restore
 * tasks, and queues it for sending. WorkPackage fetches the completed tasks sorted by operation
 * type and filters them. It then walks the tasks in order and opens a new section each time the
 * type changes. Section headers come from ResolveHeader, computed over all tasks that share a
 * GetTypeKey key, and each item line comes from ResolveVars. Any definitively failed item turns
 * the subject to [FAILED]. Server and recipients come from the last task that carries an alert
 * mailing, or else from the default mail server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CaldeTia.DataServices.Client;

using CaldeTia.DataModel;
using CaldeTia.Localization.Helpers;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Maintenance
{
  // Sends a Cloud tasks report.
  public class MailingReportWorker : GenericPackageTargetWorker
  {
    public override bool WorkPackage()
    {
      SendMessage(Selriza.Logging.Messaging.MessageType.Info, "Creating report mail.");

      // Stays null only until the try block; the catch returns, so the code after it always sees a
      // list.
      List<CompletedTaskOperation> CompletedTasks = null;

      // Sorting by OperationType keeps tasks of the same type next to each other. The section loop
      // below relies on this, because it opens a section whenever the type differs from the
      // previous task's type.
      try
      { CompletedTasks = CaldeTiaServiceClient.Instance.GetCompletedTasks().OrderBy(x => x.OperationType).ToList(); }
      catch
      {
        this.SendMessage("Completed task retrival failed. Quitting job.");
        this.Operation.DefinitiveFail = true;
        return false;
      }

      //Filter for mail reporting targets
      CompletedTasks = CompletedTasks.Where(x =>
        x.OperationType == PackageOperationType.Upload ||
        x.OperationType == PackageOperationType.Store ||
        x.OperationType == PackageOperationType.StoreStaging ||
        x.OperationType == PackageOperationType.MergeCloud ||
        x.OperationType == PackageOperationType.PackageCompleted ||
        (x.OperationType == PackageOperationType.CloudMachineRestore && x.IsDisasterRecovery)
      ).ToList();

      // With nothing to report, the job ends successfully and sends no mail. This also protects
      // ResolveHeader, whose First() calls throw on an empty sequence.
      if (!CompletedTasks.Any())
      {
        this.SendMessage(Selriza.Logging.Messaging.MessageType.Info, "No completed items to report for reporting targets. Leaving job");
        return true;
      }

      this.SendMessage(Selriza.Logging.Messaging.MessageType.Info, CompletedTasks.Count.ToString("#,##0") + " completed tasks to be reported.");

      // Starts optimistic; a single definitively failed item below changes it, and nothing changes
      // it back.
      string subject = "[SUCCESSFUL]";

      StringBuilder builder = new StringBuilder();

      // Template parts are read with the indexer, so a missing key throws KeyNotFoundException
      // instead of leaving a gap in the mail.
      Dictionary<string, string> vars = CaldeTiaServiceClient.Instance.GetMailTemplateParts();

      Mailing latestAlertMail = null;

      // The mail-wide header summarises every filtered task, across all types.
      builder.Append(ResolveHeader(vars["TASK_MAIL_TEMPLATE_HEADER"], CompletedTasks));

      // 0 means "no section open yet", so the first task does not append a list end.
      PackageOperationType lastEnd = 0;
      string typekey = string.Empty;

      foreach (CompletedTaskOperation taskOperation in CompletedTasks)
      {
        if (taskOperation.OperationType != lastEnd)
        {
          // Closes the previous type's section before a new one opens.
          if (lastEnd != 0)
            builder.Append(vars["TASK_MAIL_TEMPLATE_LIST_END"]);

          lastEnd = taskOperation.OperationType;

          // Upload, Store and StoreStaging share the CLOUD key. Each type still
          // opens its own section, but its header summarises every task with that key.
          typekey = this.GetTypeKey(taskOperation.OperationType);

          // Two header key spellings are accepted, and TASK_<key>_TEMPLATE_HEADER wins over
          // TASK_<key>_MAIL_TEMPLATE_HEADER. For example, if both Upload and Store tasks exist,
          // each one opens a CLOUD section, and each header counts the Upload and Store tasks
          // together.
          if (vars.ContainsKey("TASK_" + typekey + "_TEMPLATE_HEADER"))
            builder.Append(ResolveHeader(vars["TASK_" + typekey + "_TEMPLATE_HEADER"],
              CompletedTasks.Where(x => this.GetTypeKey(x.OperationType) == typekey)));
          else
            builder.Append(ResolveHeader(vars["TASK_" + typekey + "_MAIL_TEMPLATE_HEADER"],
              CompletedTasks.Where(x => this.GetTypeKey(x.OperationType) == typekey)));
        }

        // Chooses the FAIL or SUCCESS item template for the current key.
        if (taskOperation.DefinitiveFail)
        {
          builder.Append(ResolveVars(taskOperation, vars["TASK_" + typekey + "_MAIL_TEMPLATE_ITEM_FAIL"]));
          subject = "[FAILED]";
        }
        else
          builder.Append(ResolveVars(taskOperation, vars["TASK_" + typekey + "_MAIL_TEMPLATE_ITEM_SUCCESS"]));

        // Later tasks overwrite earlier ones, so the mailing that wins is the last one in
        // type-sorted order.
        if (taskOperation.AlertMailing != null)
          latestAlertMail = taskOperation.AlertMailing;
      }

      builder.Append(vars["TASK_MAIL_TEMPLATE_FOOTER"]);

      PendingMail mail = new PendingMail();

      // The alert mailing is used only when it has a server with a non-empty address; otherwise
      // the default server is used.
      if (latestAlertMail != null && latestAlertMail.Server != null && !string.IsNullOrEmpty(latestAlertMail.Server.Address))
      {
        Selriza.Logging.Messaging.MessageManager.Instance.Send(Selriza.Logging.Messaging.MessageType.Info, this, "Retrieving mail data from latest task mail details.");
        mail.Server = latestAlertMail.Server;
        mail.To.AddRange(latestAlertMail.GetAllRecipients());
      }
      else
      {
        mail.Server = CaldeTiaServiceClient.Instance.GetDefaultMailServer();

        // With no default server configured, the report is dropped and the job still reports
        // success.
        if (mail.Server == null)
          return true;

        mail.To.AddRange(mail.Server.GetAllRecipients());
      }

      // Produces, for example, "[FAILED] CaldeTia Task Execution - <instance name> on <machine
      // name>".
      mail.Subject = subject + " CaldeTia Task Execution - " + InstanceLicense.InstanceName + " on " + Environment.MachineName;
      mail.Body = builder.ToString();

      CaldeTiaServiceClient.Instance.EnqueueEmail(mail);

      this.SendMessage(Selriza.Logging.Messaging.MessageType.Info, "Mail created and enqueued.");
      return true;
    }

    /// <summary>
    /// Maps an operation type to the key used in template part names. Every type kept by the filter
    /// maps to a non-empty key.
    /// </summary>
    private string GetTypeKey(PackageOperationType type)
    {
      switch (type)
      {
        case PackageOperationType.Upload:
        case PackageOperationType.Store:
        case PackageOperationType.StoreStaging:
          return "CLOUD";

        case PackageOperationType.CloudMachineRestore:
          return "RESTORE";

        case PackageOperationType.MergeCloud:
        case PackageOperationType.PackageCompleted:
          return "MERGE";

        default:
          return string.Empty;
      }
    }

    // Mail head.
    private string ResolveHeader(string text, IEnumerable<CompletedTaskOperation> done)
    {
      // Start is the earliest Result.Start and end is the latest Result.End in the set. For
      // example, tasks running 10:00–10:40 and 10:30–11:30 give an elapsed time of 1h30m. The set
      // must not be empty.
      DateTime start = done.OrderBy(x => x.Result.Start).First().Result.Start;
      DateTime end = done.OrderByDescending(x => x.Result.End).First().Result.End;
      TimeSpan elapsed = TimeSpan.FromMilliseconds((end - start).TotalMilliseconds);

      text = text.Replace("@runnermachine", Environment.MachineName);
      text = text.Replace("@runneros", Environment.OSVersion.ToString());
      text = text.Replace("@runneruser", Environment.UserDomainName + "\\" + Environment.UserName);
      // Current local time as day/month/year, then hours and minutes.
      text = text.Replace("@currentdate", DateTime.Now.ToString("dd/MM/yyyy") + " " + DateTime.Now.ToString("HH:mm"));
      text = text.Replace("@executorversion", InstanceLicense.CallingVersion);

      //Packages
      text = text.Replace("@packagescount", done.Count().ToString("#,##0"));

      //Files
      text = text.Replace("@filescount", done.Sum(item => item.Source.Count).ToString("#,##0"));

      //Count OK
      text = text.Replace("@successcount", done.Where(x => !x.DefinitiveFail).Count().ToString("#,##0"));

      //Count Fails
      text = text.Replace("@failcount", done.Where(x => x.DefinitiveFail).Count().ToString("#,##0"));

      //Tiempo
      text = text.Replace("@startdate", start.ToString("dd/MMM/yyyy HH:mm:ss"));
      text = text.Replace("@enddate", end.ToString("dd/MMM/yyyy HH:mm:ss"));
      text = text.Replace("@elapsed", UserDataPresenter.GetTimeLapse(elapsed));

      //Total Size
      text = text.Replace("@sizecount", UserDataPresenter.GetSize(done.Sum(item => item.Result.Size)));
      text = text.Replace("@smartskip", UserDataPresenter.GetSize(done.Sum(item => item.Result.SkippedSize)));
      text = text.Replace("@averagespeed", UserDataPresenter.GetTransferSpeed(done.Sum(item => item.Result.Size), elapsed));

      // Quota comes from the last task in the set; 0 is shown as unlimited.
      if (done.Last().Quota == 0)
      {
        text = text.Replace("@cloudquota", "Unlimited");
        text = text.Replace("@usedquota", "N/A");
      }
      else
      {
        text = text.Replace("@cloudquota", done.Last().Quota.ToString("#,##0") + " GB");
        // UsedQuota is printed as a percentage with two decimals, so 12.5 becomes "12.50%".
        text = text.Replace("@usedquota", done.Last().UsedQuota.ToString("0.00") + "%");
      }

      // The transfer label also comes from the last task in the set.
      text = text.Replace("@type", done.Last().IsDisasterRecovery ? "Disaster Recovery Transfer" : "Cloud Transfer");

      return text;
    }

    // Specific variables resolution.
    private string ResolveVars(CompletedTaskOperation operation, string html)
    {
      // First check if the machine data is valid.
      VMachine machine = CaldeTiaServiceClient.Instance.GetVirtualMachineByName(operation.MachineName);

      // A machine that cannot be found gets a placeholder whose host is named "Unknown", so the
      // host replacement below still has a value.
      if (machine == null)
        machine = new VMachine() { Host = new VMHost() {Name = "Unknown"} };

      html = html.Replace("@machinename", operation.MachineName);
      // Falls back to the package name when no work folder is set.
      html = html.Replace("@filefolder", string.IsNullOrEmpty(operation.WorkFolder) ? operation.Package : operation.WorkFolder);
      html = html.Replace("@partscount", operation.CalculatedWorkload.ToString("#,##0"));

      html = html.Replace("@host", machine.Host.Name);
      html = html.Replace("@product", machine.ParentTechnology.ToString());
      html = html.Replace("@folder", machine.NodeFolder);

      html = html.Replace("@filesdetail", UserDataPresenter.GetSize(operation.Result.Size));
      html = html.Replace("@operationduration", UserDataPresenter.GetTimeLapse(operation.Result.End - operation.Result.Start));
      html = html.Replace("@operationresult", operation.FailMessage);

      // TargetNetwork 0 means no cloud target. Otherwise the cloud shares are fetched again for
      // each item and matched by UniqueID.
      if (operation.TargetNetwork == 0)
        html = html.Replace("@cloudname", "--");
      else
      {
        List<NetworkShare> cloudTargets = CaldeTiaServiceClient.Instance.GetCloudNetworkShares();

        NetworkShare cloud = cloudTargets.Where(x => x.UniqueID == operation.TargetNetwork).FirstOrDefault();

        if (cloud == null)
          html = html.Replace("@cloudname", "Unknown");
        else
          html = html.Replace("@cloudname", cloud.ToString());
      }

      return html;
    }

    /// <summary>
    /// Machines handled by this worker are reported with the Open status.
    /// </summary>
    protected override VMachineStatusType GetOperationMachineStatus()
    { return VMachineStatusType.Open; }
  }
}
