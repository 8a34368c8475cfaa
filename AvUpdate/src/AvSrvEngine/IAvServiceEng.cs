/*
 * Declares the duplex contract between the engine and its clients, which requires a session.
 * Clients call IAvServiceEng, and the engine reports back through IServiceCallback, whose
 * operations are all one-way. Several operations take the path of a list file the client has
 * written, rather than the data itself. The void operations can only deliver what they produce
 * through the callbacks.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace AvSrvEngine
{
    /// <summary>
    /// The engine service, reached over net.pipe; it answers through IServiceCallback.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IServiceCallback))]
    public interface IAvServiceEng
    {
        /// <summary>
        /// The proxy sends a new Guid on every connect and treats false as a failed connection.
        /// </summary>
        [OperationContract]
        bool Subscribe(Guid id);

        [OperationContract]
        void UnSubscribe();

        /// <summary>
        /// Answers over the pipe. The proxy also has its own GetState that reads a state file
        /// instead.
        /// </summary>
        [OperationContract]
        AvState GetState();

        [OperationContract]
        void SetApEnabled(bool enable);

        /// <summary>
        /// Returns nothing, so scan findings can only come back through IServiceCallback.
        /// </summary>
        [OperationContract]
        void ScanFolder(List<string> folders, ScanToPerform scanToPerform, RunTypes runType);

        /// <summary>
        /// The one scan operation that returns its result directly to the caller.
        /// </summary>
        [OperationContract]
        FileStatusData ScanFile(string filePath, RunTypes runType, CleanAction action);

        [OperationContract]
        void AbortScan();

        /// <summary>
        /// The list-path operations take a file the client writes just before the call, so that
        /// file must be complete by then.
        /// </summary>
        [OperationContract]
        void Clean(string listPath);

        [OperationContract]
        void CleanFile(FileStatusData data);

        [OperationContract]
        void SetOptions(string path);

        [OperationContract]
        void GetOptions();

        [OperationContract]
        void UpdateAlwaysAllowed(string listPath);

        [OperationContract]
        void RestoreFromQuarantine(string listPath);

        [OperationContract]
        void DeleteFromQuarantine(string listPath);

        [OperationContract]
        void DeleteFromHistory(string listPath);

        [OperationContract]
        void UpdateDatabase();

        [OperationContract]
        void ReloadEngine();

        [OperationContract]
        string GetDefinitionsVersion();
    }

    /// <summary>
    /// What the engine service reports to a subscribed client.
    /// </summary>
    public interface IServiceCallback
    {
        /// <summary>
        /// One-way: the engine does not wait for the client to handle the call, and no reply or
        /// fault comes back to it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnAvPreScan(PreScanFileData data);

        [OperationContract(IsOneWay = true)]
        void OnAvReportFileStatusData(FileStatusData fileStatus);

        [OperationContract(IsOneWay = true)]
        void OnAvApReportFileStatusData(FileStatusData fileStatus);

        [OperationContract(IsOneWay = true)]
        void OnHistoryCompleted();

        [OperationContract(IsOneWay = true)]
        void OnQuarantineUpdated(bool metadataExists);

        [OperationContract(IsOneWay = true)]
        void OnQuarantineRestoreProgress(string originalFilePath, int percentCompleted);

        [OperationContract(IsOneWay = true)]
        void OnWatchdogReset();

        [OperationContract(IsOneWay = true)]
        void OnAvStateChanged(AvState state);

        [OperationContract(IsOneWay = true)]
        void OnAvReportProgress(string file, int percentCompleted);

        [OperationContract(IsOneWay = true)]
        void OnAvCleanCompleted(string path);

        [OperationContract(IsOneWay = true)]
        void OnAvCleanFileCompleted(FileStatusData data);

        /// <summary>
        /// The AvUpdate argument types used here are marked Serializable.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnUpdateDatabaseProgress(AvUpdate.UpdateProgressEventArgs args);

        [OperationContract(IsOneWay = true)]
        void OnUpdateDatabaseCompleted(AvUpdate.UpdateFinishedEventArgs args);

        [OperationContract(IsOneWay = true)]
        void OnEngineReloaded();
    }
}
