/*
 * Declares the operations of the central server, each an HTTP POST routed by its WebInvoke
 * attribute. An operation marked Wrapped has no UriTemplate, so its address is the operation name
 * and its parameters and result travel as named members of a wrapped body. An operation with a
 * UriTemplate takes the parameters named there from the query string; the single parameter the
 * template leaves out is the bare body, and the result is a bare reply. Binding goes by parameter
 * and variable names, so renaming either changes the message every caller must send.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.DataModel.Exchange;
using CaldeTia.Jobs;

namespace CaldeTia.DataServices.Interfaces
{
    /// <summary>
    /// The central server service contract, served by ServiceContract in a WebServiceHost and called
    /// through CaldeTiaServiceClient's channel. Operations with only simple parameters send them in
    /// the query string; an operation with one complex parameter sends it as the body. Of two complex
    /// parameters the first goes in the query string too, as ServiceContractBehavior codes it.
    /// </summary>
    [ServiceContract]
    public interface IServiceContract
    {
        /// <summary>
        /// Wrapped with no parameters: the request carries an empty wrapper and the reply list sits
        /// inside a GetInfrastructureNodesResult member.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<InfrastructureNode> GetInfrastructureNodes();

        /// <summary>
        /// The id travels as a body member named id; because members are bound by name, renaming
        /// the parameter breaks callers that still send the old name.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        InfrastructureNode GetInfrastructureNode(int id);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        ScheduledRefreshStatus GetInfrastructureNodeRefreshState(int id);

        /// <summary>
        /// The template names no variables, so the node is the bare request body and the returned
        /// node the bare reply.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SaveInfrastructureNode")]
        InfrastructureNode SaveInfrastructureNode(InfrastructureNode node);

        /// <summary>
        /// The uniqueid goes in the wrapped body and the Boolean comes back as
        /// DeleteInfrastructureNodeResult.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool DeleteInfrastructureNode(int uniqueid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void ScheduleInfrastructureNodeRefresh(int id);

        /// <summary>
        /// Both id and vmxfolder are members of one wrapped body, so several simple parameters
        /// share a single Wrapped call.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void FixVMXForLocalRun(int id, string vmxfolder);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void RemoveVirtualMachine(int id);

        /// <summary>
        /// uniqueid is taken from the query string; status, the one parameter the template leaves
        /// out, is the bare body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UpdateMachineStatus?uniqueid={uniqueid}")]
        void UpdateMachineStatus(int uniqueid, VMachineStatus status);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        VMachine GetVirtualMachineByName(string machinename);

        /// <summary>
        /// nodeid and guid travel together in the wrapped body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        VMachine GetVirtualMachineByGUID(int nodeid, string guid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        VMachineStatus GetVirtualMachineState(int uniqueid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        VMachineStatusType GetVirtualMachineStatusType(int uniqueid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<VMachine> GetAllVirtualMachines();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<VMachineBase> GetAllBaseVirtualMachines();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<VMachine> GetNodeVirtualMachines(int parentid);

        /// <summary>
        /// Bare body with no reply; AnnounceDesktopAgent calls the implementation directly when it
        /// stores an agent's machine.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SaveVirtualMachine")]
        void SaveVirtualMachine(VMachine machine);

        /// <summary>
        /// nodeuid comes from the query string; the list of machine ids is the body, and the reply
        /// list is bare.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetVirtualMachinesBackupProgress?nodeuid={nodeuid}")]
        List<VMachine> GetVirtualMachinesBackupProgress(List<int> machinesuid, int nodeuid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        VMachine GetVirtualMachine(int uniqueid);

        /// <summary>
        /// Three simple members in the wrapped body: machine name, status type and the
        /// alternate-inventory flag.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SetVirtualMachineState(string machinename, VMachineStatusType statustype, bool fromalternateinventory);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SaveDisasterRecoveryVirtualMachine")]
        void SaveDisasterRecoveryVirtualMachine(VMachine machine);

        /// <summary>
        /// The node is the whole bare body; the machine list is the bare reply.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetDisasterRecoverMachines")]
        List<VMachine> GetDisasterRecoverMachines(InfrastructureNode node);

        /// <summary>
        /// The bool invalidate is a wrapped member next to uniqueid.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void InvalidateVirtualMachine(int uniqueid, bool invalidate);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DropVirtualMachine(int machineid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool AnyBackupIsRunning();

        /// <summary>
        /// The folder path is a string member of the wrapped body, as are the folders of the next
        /// two operations.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        BackupOperation GetBackupOperation(string sourcefolder);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        VMachine GetBackupMachine(string sourcefolder);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool MergeBackup(string targetfolder);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void SetBackupsetFailedVirtualMachines(string backupguid, string failmessage);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<BackupSet> GetBackupSets();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<BackupSetState> GetBackupsState();

        /// <summary>
        /// Int32 here and int elsewhere are the same type; only the member name uniqueid matters on
        /// the wire.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        BackupSetState GetBackupState(Int32 uniqueid);

        /// <summary>
        /// Takes and returns the backup set as bare bodies; its attributes match SaveBackupSet
        /// below apart from the template name.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SaveBackupSetForceful")]
        BackupSet SaveBackupSetForceful(BackupSet backupset);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SaveBackupSet")]
        BackupSet SaveBackupSet(BackupSet backupset);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        Boolean DeleteBackupSet(Int32 uniqueid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        BackupSet GetBackupSet(Int32 uniqueid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        ScheduleConfiguration GetBackupSetScheduleConfiguration(Int32 uniqueid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        Boolean FolderIsWorking(String foldername);

        /// <summary>
        /// targetfolder comes from the query string; the list of entries to restore is the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RestoreFiles?targetfolder={targetfolder}")]
        void RestoreFiles(List<VFileSystemEntry> files, String targetfolder);

        /// <summary>
        /// The restore operation is the bare body and nothing is returned.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "Restore")]
        void Restore(RestoreOperation operation);

        /// <summary>
        /// The parent node is the bare body for both this and the next operation; they differ in
        /// reply, plain root strings versus Drive objects.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetRestoreTargetRoots")]
        List<String> GetRestoreTargetRoots(InfrastructureNode parent);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetRestoreTargetRootFolders")]
        List<Drive> GetRestoreTargetRootFolders(InfrastructureNode parent);

        /// <summary>
        /// parentfolder comes from the query string and the node from the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetRestoreTargetChildFolders?parentfolder={parentfolder}")]
        List<string> GetRestoreTargetChildFolders(InfrastructureNode parent, string parentfolder);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<String> GetAllServerDrives();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        Drive GetDrive(String folder);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Drive> GetDrives();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<String> GetChildFolders(String parentfolder);

        /// <summary>
        /// The mail server is the bare body; GetDefaultMailServer reads it back through a wrapped
        /// reply.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UpdateDefaultMailServer")]
        void UpdateDefaultMailServer(MailServer server);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        MailServer GetDefaultMailServer();

        /// <summary>
        /// A single log entry as the bare body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "Log")]
        void Log(LogEntry entry);

        /// <summary>
        /// toindex, highestuid and the date and source parameters of these log operations all
        /// travel as wrapped members.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void TruncateLog(Int32 toindex);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<LogEntry> GetLogEntries(Int32 highestuid);

        /// <summary>
        /// The DateTime is serialized inside the wrapped body, not in the query string.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<LogEntry> GetLogEntriesByDate(DateTime date);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<LogEntry> GetLogEntriesByDateSource(String source, DateTime date);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void TailLogs(Int32 maxentries);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void ClearLogs(String username, String machinename);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Variable> GetTemplateEmailParts();

        /// <summary>
        /// The mail is the bare body; SavePendingMail below has the same shape.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "EnqueueEmail")]
        void EnqueueEmail(PendingMail mail);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<PendingMail> GetPendingMails();

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SavePendingMail")]
        void SavePendingMail(PendingMail mail);

        /// <summary>
        /// Takes no parameters and answers a wrapped Boolean.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        Boolean Ping();

        /// <summary>
        /// virtualdisksfolder and usestaticindex are both wrapped members.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<VFileSystemEntry> GetRootEntries(string virtualdisksfolder, bool usestaticindex);

        /// <summary>
        /// usestaticindex comes from the query string; the parent entry is the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetChildEntries?usestaticindex={usestaticindex}")]
        List<VFileSystemEntry> GetChildEntries(VFileSystemEntry parent, bool usestaticindex);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<VFileSystemEntry> GetDirectRootEntries(String virtualdisksfolder);

        /// <summary>
        /// Unlike GetChildEntries, there is no query variable: the parent entry alone is the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetDirectChildEntries")]
        List<VFileSystemEntry> GetDirectChildEntries(VFileSystemEntry parent);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void CloseMachineHandles();

        /// <summary>
        /// The EDB request is the bare body; the next EDB operations keep this shape, except
        /// GetEDBMessageDetails.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetEDBMailBoxes")]
        VMailStructure GetEDBMailBoxes(EDBFileRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetEDBMailMessages")]
        List<VMailMessage> GetEDBMailMessages(EDBFileRequest request);

        /// <summary>
        /// Two complex parameters: request is named in the template and read from the query string,
        /// and original is the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetEDBMessageDetails?request={request}")]
        VMailMessage GetEDBMessageDetails(EDBFileRequest request, VMailMessage original);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetEDBMessageAttachment")]
        VMailAttachment GetEDBMessageAttachment(EDBFileRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "ExtractEDBMessageAttachment")]
        string ExtractEDBMessageAttachment(EDBFileRequest request);

        /// <summary>
        /// From here the cloud operations take a CloudDataInformation as the bare body unless their
        /// template names it.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CloudPackageIsPending")]
        bool CloudPackageIsPending(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "DeleteRemoteStorageMachine")]
        void DeleteRemoteStorageMachine(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "ClearCloudContainer")]
        void ClearCloudContainer(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "EnqueueDisasterRecoveryRestoreFrames")]
        void EnqueueDisasterRecoveryRestoreFrames(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetCloudVirtualMachineState")]
        VMachineStatus GetCloudVirtualMachineState(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "TryUnlockCloud")]
        void TryUnlockCloud(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CloudIsOperating")]
        bool CloudIsOperating(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetRemoteCloudPartsIndex")]
        int GetRemoteCloudPartsIndex(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "EnsureCloudSize")]
        void EnsureCloudSize(CloudDataInformation cloudinfo);

        /// <summary>
        /// position comes from the query string; cloudinfo is the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetCloudDiffData?position={position}")]
        CloudDiffData GetCloudDiffData(CloudDataInformation cloudinfo, long position);

        /// <summary>
        /// Here cloudinfo is in the query string, so the disks list can be the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SaveVirtualMachineDisksChangeID?cloudinfo={cloudinfo}")]
        void SaveVirtualMachineDisksChangeID(CloudDataInformation cloudinfo, List<VDisk> disks);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetRestorePackageFrames")]
        List<String> GetRestorePackageFrames(CloudDataInformation cloudinfo);

        /// <summary>
        /// pos and compress come from the query string and cloudinfo is the body; the reply is a
        /// bare byte array.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "ReadData?pos={pos}&compress={compress}")]
        byte[] ReadData(CloudDataInformation cloudinfo, long pos, bool compress);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "EnsureCloudFile")]
        void EnsureCloudFile(CloudDataInformation cloudinfo);

        /// <summary>
        /// cloudinfo, pos, packed, isdisk and index all come from the query string, leaving the
        /// data bytes as the only body; pos is a ulong and index a float, both parsed from text.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "WriteDataConcurrent?cloudinfo={cloudinfo}&pos={pos}&packed={packed}&isdisk={isdisk}&index={index}")]
        void WriteDataConcurrent(CloudDataInformation cloudinfo, ulong pos, byte[] data, bool packed, bool isdisk, float index);

        /// <summary>
        /// cloudinfo and pos in the query string, data as body; WritePackage below has the same
        /// layout.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "WriteDataCRC?cloudinfo={cloudinfo}&pos={pos}")]
        void WriteDataCRC(CloudDataInformation cloudinfo, ulong pos, byte[] data);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "WritePackage?cloudinfo={cloudinfo}&pos={pos}")]
        void WritePackage(CloudDataInformation cloudinfo, ulong pos, byte[] data);

        /// <summary>
        /// Reverse layout: start, count, data, packed and index come from the query string, so data
        /// here is a string carried in the URL, and cloudinfo is the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "WriteSec?start={start}&count={count}&data={data}&packed={packed}&index={index}")]
        void WriteSec(CloudDataInformation cloudinfo, ulong start, ulong count, string data, bool packed, float index);

        /// <summary>
        /// The byte-array counterpart of WriteSec: cloudinfo moves to the query string and buffer
        /// becomes the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "WriteSecBytes?cloudinfo={cloudinfo}&start={start}&count={count}&packed={packed}&index={index}")]
        void WriteSecBytes(CloudDataInformation cloudinfo, ulong start, ulong count, byte[] buffer, bool packed, float index);

        /// <summary>
        /// CommitUpload, RollbackUpload and LockCloud each take only cloudinfo as body and return
        /// nothing.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CommitUpload")]
        void CommitUpload(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RollbackUpload")]
        void RollbackUpload(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "LockCloud")]
        void LockCloud(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetTargetStorageFolder")]
        String GetTargetStorageFolder(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetCloudMachineStoredFiles")]
        List<VFileSystemEntry> GetCloudMachineStoredFiles(CloudDataInformation cloudinfo);

        /// <summary>
        /// No parameters; the token string comes back wrapped.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetCloudToken();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        CloudQuota GetCloudQuota();

        /// <summary>
        /// cloudinfo as body, a long as bare reply.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetUsedCloudQuota")]
        long GetUsedCloudQuota(CloudDataInformation cloudinfo);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        ProxyServer GetProxyConfig();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<SelectableObject> GetIndexedVirtualMachines(int nodeid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<string> GetIndexedVirtualMachinesFolders(string machine);

        /// <summary>
        /// machine, backupfolder and term are wrapped members.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<VFileSystemEntry> SearchIndex(string machine, string backupfolder, string term);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<UserDomain> GetSecurityDomains();

        /// <summary>
        /// The user record is the bare body; the result is a bare AuthenticationResult.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "Authenticate")]
        AuthenticationResult Authenticate(User logon);

        /// <summary>
        /// skipusers and skipgroups travel as wrapped members next to domainid.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        UserDomainContainer GetDomainDetails(int domainid, int skipusers, int skipgroups);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<ItemPermission> GetItemPermissions(PermissionTargetType targetype, int targetid);

        /// <summary>
        /// targetype and targetid come from the query string, the template variables matching the
        /// parameter names including the spelling targetype; permissions is the body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SaveItemPermissions?targetype={targetype}&targetid={targetid}")]
        void SaveItemPermissions(PermissionTargetType targetype, int targetid, List<ItemPermission> permissions);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UpdateUser")]
        void UpdateUser(User user);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetCallerIP();

        /// <summary>
        /// The progress is the bare body and the TaskProgress returned is the bare reply;
        /// GetGeneralServerStatus and CloseEDB read progress back by key through GetTaskProgress.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SetTaskProgress")]
        TaskProgress SetTaskProgress(TaskProgress progress);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        TaskProgress GetTaskProgress(string key);

        /// <summary>
        /// SendPing and ClearPing take the ping as the bare body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SendPing")]
        void SendPing(KeepAlivePing ping);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "ClearPing")]
        void ClearPing(KeepAlivePing ping);

        /// <summary>
        /// No parameters; the ping list comes back wrapped.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<KeepAlivePing> GetAlivePings();

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SendSignal")]
        void SendSignal(Signal signal);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Signal> GetSignals(SignalTargetType receivertype);

        /// <summary>
        /// Three members in the wrapped body: receiver type, signal type and receiver id.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Signal> GetInstanceSignals(SignalTargetType receivertype, SignalType signaltype, int receiverid);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "Audit")]
        void Audit(AuditToken audit);

        /// <summary>
        /// The announce operations treat an empty reply as acceptance and a non-empty one as the
        /// refusal text.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        string TryAnnounce(string apikey);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "ExtractCloudFiles")]
        string ExtractCloudFiles(CloudDataInformation cloudinfo);

        /// <summary>
        /// packageid travels as a wrapped member; GetTask below has the same shape.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        TaskOperation GetPendingTask(int packageid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<TaskOperation> GetIncomingDataPackages();

        /// <summary>
        /// GetGeneralServerStatus reads this list for its pending-task figures.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<TaskOperation> GetPendingTasks();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        void DeleteTask(int uniqueid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        TaskOperation GetTask(int packageid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<CompletedTaskOperation> GetCompletedTasks();

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "EnqueueCompletedTask")]
        void EnqueueCompletedTask(CompletedTaskOperation package);

        /// <summary>
        /// The task is the bare body; the int reply is what DeduplicatedClone hands back to its
        /// caller.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "EnqueueTask")]
        int EnqueueTask(TaskOperation package);

        /// <summary>
        /// Same shape as EnqueueTask, with the int as bare reply.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UpdateTask")]
        int UpdateTask(TaskOperation package);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool TaskExist(int uniqueid);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        string SetCloudStoragePath(string path);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        NetworkShare GetServerAsCloudShare(string token);

        /// <summary>
        /// The share is the bare body; the implementation enqueues a persistent, high-priority
        /// unmount task.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UnmountDeduplicatedDrive")]
        void UnmountDeduplicatedDrive(NetworkShare share);

        /// <summary>
        /// Wrapped with no parameters; UpdateConfig below takes the whole configuration as bare
        /// body and replaces the stored one.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        InstanceConfiguration GetInstanceConfiguration();

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UpdateConfig")]
        void UpdateConfig(InstanceConfiguration config);

        /// <summary>
        /// The folder variable is the bare body; an entry with the same key is replaced.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "AddConfigAdditionalFolder")]
        void AddConfigAdditionalFolder(Variable folder);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Variable> GetVariables();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        License GetLicenseData();

        /// <summary>
        /// Wrapped reply built from pending tasks, error log entries and backup sets.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        ServerStatus GetGeneralServerStatus();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<ServiceWindow> GetServiceWindows();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        ServiceWindow GetServiceWindow(int uniqueid);

        /// <summary>
        /// The enum travels as a wrapped member; the reply is the first window of that type.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        ServiceWindow GetServiceWindowByType(PackageOperationType type);

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<NetworkShare> GetAllMountedDisks();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<NetworkShare> GetCloudNetworkShares();

        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<NetworkShare> GetMountedVirtualDisks();

        /// <summary>
        /// Three simple wrapped members; an empty reply means the image was not yet recorded as
        /// mounted and a mount task was enqueued.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<NetworkShare> GetOrMountVirtualDisk(int parentnodeid, string vmdkfilename, int partitionindex);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "AddMountPoint")]
        void AddMountPoint(NetworkShare share);

        /// <summary>
        /// The share is the bare body; the reply is its drive letter, and the share is only
        /// recorded.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "MountDrive")]
        string MountDrive(NetworkShare share);

        /// <summary>
        /// UnmountDrive enqueues a task, RemoveDrive deletes the stored records and UpdateDisk
        /// rewrites one; all three take the share as bare body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UnmountDrive")]
        void UnmountDrive(NetworkShare share);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RemoveDrive")]
        void RemoveDrive(NetworkShare share);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UpdateDisk")]
        void UpdateDisk(NetworkShare share);

        /// <summary>
        /// source and destination are wrapped members; the int reply identifies the enqueued clone
        /// task.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        int DeduplicatedClone(string source, string destination);

        /// <summary>
        /// path comes from the query string and the node is the body; an empty reply means success.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "TouchFolder?path={path}")]
        string TouchFolder(InfrastructureNode node, string path);

        /// <summary>
        /// ClearEDBResources and CloseEDB take the EDB request as body: the first unmounts the
        /// image drives, the second deletes stored progress.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "ClearEDBResources")]
        void ClearEDBResources(EDBFileRequest request);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CloseEDB")]
        void CloseEDB(EDBFileRequest request);

        /// <summary>
        /// Every simple parameter, memory included, is read from the query string, the float parsed
        /// from text; disks, the one left out, is the body. A refusal comes back as text, with
        /// empty meaning accepted.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "AnnounceDesktopAgent?apikey={apikey}&signature={signature}&serviceurl={serviceurl}&machinename={machinename}&category={category}&osname={osname}&model={model}&memory={memory}")]
        string AnnounceDesktopAgent(string apikey, string signature, string serviceurl, string machinename, string category, string osname, string model, float memory, List<VDisk> disks);

        /// <summary>
        /// apikey and signature come from the query string and the plugin settings are the body; a
        /// refusal ends the call without any reply value.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "AnnounceDesktopAgentPlugin?apikey={apikey}&signature={signature}")]
        void AnnounceDesktopAgentPlugin(string apikey, string signature, DesktopAgentPluginSettings plugin);

        /// <summary>
        /// virtualmachineid is a wrapped member; the reply is null when no agent points at that
        /// machine.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        DesktopAgent GetDesktopAgent(int virtualmachineid);

        /// <summary>
        /// signature and classname are wrapped members; an unknown agent or class gives an empty
        /// list.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<DesktopAgentConfigField> GetPluginConfigData(string signature, string classname);

        /// <summary>
        /// The job is the bare body and the stored job the bare reply; the same call adds a job or
        /// stores an agent's update of it.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "EnqueueJobCommand")]
        Job EnqueueJobCommand(Job job);

        /// <summary>
        /// Handing jobs out marks them Submitted, so each pending job is returned by one call only.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Job> GetEnqueuedjobCommands(string signature);

        /// <summary>
        /// True for Completed, CompletedWithException or Failed; false for an unknown id.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        bool JobHasCompleted(int jobuniqueid);

        /// <summary>
        /// With droponread set, the job is deleted as it is read, so a later call for the same id
        /// cannot find it.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped)]
        Job GetJob(int jobuniqueid, bool droponread);
    }
}
