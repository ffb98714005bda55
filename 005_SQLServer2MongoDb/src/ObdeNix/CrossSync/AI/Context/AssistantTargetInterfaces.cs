/*
 * Declares what the AI assistant may read and change: a code editor's text, the kinds of trigger
 * script fields, and the global function and trigger collections. Both collections expose
 * IsAvailable and a fingerprint string alongside their contents. Functions are keyed by string ids
 * and triggers by Guid.
 */
using System;
using System.Collections.Generic;
using static ObdeNix.CrossSync.Models.TriggerModel;
using SQLServer2MongoDb.Models;

namespace ObdeNix.CrossSync.AI.Context
{
    // Code editor the AI assistant reads or replaces.
    public interface IAssistantCodeEditorTarget
    {
        string RequiredHeader { get; }
        string CurrentContent { get; }
        void ApplyContent(string content);
    }

    // Trigger script field the assistant reads or replaces.
    public enum TriggerScriptFieldKind
    {
        /// <summary>
        /// Unknown is the enum's first member, so it is the default value of a
        /// TriggerScriptFieldKind.
        /// </summary>
        Unknown,
        ApiBody,
        ApiSendStatus,
        MailTo,
        MailCc,
        MailBody,
        MailSendStatus,
        DownloadGcpAction,
        UploadGcpAction,
        ZipFilePath,
        ZipFiles,
        ZipOutputFolder,
        ZipSaveAs,
        ZipCompleted
    }

    // Global function list read/create/update/delete.
    public interface IAssistantGlobalFunctionCollectionTarget
    {
        bool IsAvailable { get; }
        string CurrentFingerprint { get; }
        List<GlobalFunctionModel> CurrentFunctions { get; }
        void AddFunction(GlobalFunctionModel function);
        void UpdateFunction(string functionId, GlobalFunctionModel function);
        void DeleteFunction(string functionId);
    }

    // Trigger collection read/create/update.
    public interface IAssistantTriggerCollectionTarget
    {
        bool IsAvailable { get; }
        string CurrentFingerprint { get; }
        IEnumerable<TriggerInfoModel> CurrentTriggers { get; }
        void AddTrigger(TriggerInfoModel trigger);
        void UpdateTrigger(Guid triggerId, TriggerInfoModel trigger);
        /// <summary>
        /// Only the trigger collection has an explicit persist step; the global function collection
        /// has no such member.
        /// </summary>
        void PersistChanges();
    }
}
