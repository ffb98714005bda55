/*
 * Turns an assistant trigger draft into a trigger model and writes it to one of three places, but
 * only after a confirmed preview. Preview checks the owning query, builds the trigger once as a
 * dry run and returns a change set that carries the draft's fingerprint. Each Apply method first
 * requires a Confirm decision, then repeats those checks and compares fingerprints, rebuilds the
 * trigger and changes its destination. Apply writes to the query configuration, ApplyToCollection
 * writes to an open trigger list and saves it, and ApplyToEditor fills an open editor without
 * saving. BuildTrigger reads typed values from the draft's string settings through the Parse
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Contracts;
using SQLServer2MongoDb.Base.Enum;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using TriggerInfoModel = ObdeNix.CrossSync.Models.TriggerModel.TriggerInfoModel;
using CustomApiHeaderModel = SQLServer2MongoDb.Models.CustomApiHeaderModel;

namespace ObdeNix.CrossSync.AI.Apply
{
    public sealed class CreateTriggerApplyCoordinator
    {
        /// <summary>
        /// Only Apply uses this, and only when the query is not in update mode.
        /// </summary>
        private readonly IModifyQueryMutationGateway _gateway;

        public CreateTriggerApplyCoordinator(IModifyQueryMutationGateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException("gateway");
            _gateway = gateway;
        }

        /// <summary>
        /// The trigger built here is discarded; building it only surfaces invalid type, time, order
        /// or settings before anything is shown for confirmation.
        /// </summary>
        public AssistantChangeSet Preview(QueryViewModel target, CreateTriggerDraft draft, string uiFingerprint)
        {
            ValidateTarget(target, draft);
            BuildTrigger(draft, false);
            // TargetId is the trigger id for an update and the literal "new" for an add;
            // TargetFingerprint is what the Apply methods later recompute and compare ordinally.
            return new AssistantChangeSet
            {
                TargetKind = "Trigger",
                TargetId = draft.IsUpdate ? draft.TargetTriggerId.Value.ToString() : "new",
                TargetFingerprint = draft.Fingerprint(uiFingerprint),
                Preview = draft.BuildPreview(),
                RequiresConfirmation = true
            };
        }

        public CreateQueryApplyResult Apply(QueryViewModel target, CreateTriggerDraft draft, AssistantChangeSet changeSet, CreateQueryApplyDecision decision)
        {
            // Any decision other than Confirm returns at once with Mutated false, without
            // validating the target or the draft.
            if (decision != CreateQueryApplyDecision.Confirm) return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." };
            // A null UI fingerprint is passed, so the stored change set must carry the value
            // draft.Fingerprint(null) yields, or this throws.
            ValidateConfirmedPreview(target, draft, changeSet, null);
            // An open edit wizard's copy is changed in memory only; its Finish saves it.
            if (target.IsUpdateMode)
            {
                // The trigger is replaced or added directly on target, because the open wizard's
                // copy is the one that is later saved.
                ApplyToQuery(target, draft, BuildTrigger(draft, false));
                return Success(draft, "The open Query Setting was updated in memory and was not saved.");
            }
            // The change is made on a deep copy; target's trigger model is only replaced after
            // Persist returns without throwing.
            var draftQuery = Util.DeepClone(target);
            ApplyToQuery(draftQuery, draft, BuildTrigger(draft, false));
            _gateway.Persist(target, draftQuery, false);
            // Copies the persisted trigger model back with Clone(false), keeping a null model
            // null.
            target.Query.Trigger = draftQuery.Query.Trigger == null ? null : draftQuery.Query.Trigger.Clone(false);
            return Success(draft, draft.IsUpdate ? "The Trigger was updated in the Query configuration." : "The Trigger was saved to the Query configuration.");
        }

        public CreateQueryApplyResult ApplyToCollection(QueryViewModel target, CreateTriggerDraft draft, AssistantChangeSet changeSet, IAssistantTriggerCollectionTarget collection, string expectedFingerprint, CreateQueryApplyDecision decision)
        {
            if (decision != CreateQueryApplyDecision.Confirm) return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." };
            // The collection is checked for null only after the decision, so a cancelled call
            // accepts a null collection.
            if (collection == null) throw new ArgumentNullException("collection");
            // expectedFingerprint has two jobs: it feeds the draft fingerprint check and it must
            // equal the collection's current fingerprint.
            ValidateConfirmedPreview(target, draft, changeSet, expectedFingerprint);
            if (!string.Equals(collection.CurrentFingerprint, expectedFingerprint, StringComparison.Ordinal)) throw new InvalidOperationException("The open Trigger Setting changed after preview. Review the change again.");
            var trigger = BuildTrigger(draft, false);
            // An update replaces the trigger with the draft's target id; an add appends; in both
            // cases PersistChanges then saves the collection.
            if (draft.IsUpdate) collection.UpdateTrigger(draft.TargetTriggerId.Value, trigger);
            else collection.AddTrigger(trigger);
            collection.PersistChanges();
            return Success(draft, draft.IsUpdate ? "The Trigger was updated and saved from the open Trigger Setting." : "The Trigger was added and saved from the open Trigger Setting.");
        }

        public CreateQueryApplyResult ApplyToEditor(QueryViewModel target, CreateTriggerDraft draft, AssistantChangeSet changeSet, IAssistantTriggerEditorTarget editor, string expectedFingerprint, CreateQueryApplyDecision decision)
        {
            if (decision != CreateQueryApplyDecision.Confirm) return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." };
            if (editor == null) throw new ArgumentNullException("editor");
            // The editor's mode must match the draft: an add needs an editor on a new trigger, and
            // an update needs one on the same trigger id.
            if (!draft.IsUpdate && !editor.IsNewTrigger) throw new InvalidOperationException("The active Trigger editor is editing an existing Trigger.");
            if (draft.IsUpdate && (editor.IsNewTrigger || editor.CurrentTriggerId != draft.TargetTriggerId.Value)) throw new InvalidOperationException("The active Trigger editor does not match the Trigger change preview.");
            ValidateConfirmedPreview(target, draft, changeSet, expectedFingerprint);
            if (!string.Equals(editor.CurrentFingerprint, expectedFingerprint, StringComparison.Ordinal)) throw new InvalidOperationException("The open Add Trigger editor changed after preview. Review the change again.");
            // The editor receives the built trigger and nothing is saved; the editor's own save
            // stays with the user.
            editor.ApplyTrigger(BuildTrigger(draft, false));
            return Success(draft, draft.IsUpdate ? "The open Trigger editor was updated and was not saved." : "The open Add Trigger editor was updated and was not saved.");
        }

        /// <summary>
        /// Checks run in this order: type, time, non-negative Order, per-type settings, the model's
        /// save rule, then UpdateDetail. Every caller in this class passes isUI false. Example:
        /// TriggerTime "None" fails in ParseTriggerTime before any setting is read.
        /// </summary>
        public static TriggerInfoModel BuildTrigger(CreateTriggerDraft draft, bool isUI)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            var type = ParseTriggerType(draft.TriggerType);
            var time = ParseTriggerTime(draft.TriggerTime);
            if (draft.Order < 0) throw new InvalidOperationException("Trigger Order cannot be negative.");
            // The parsed time is narrowed to byte for the model; a null Name becomes an empty
            // string.
            var trigger = new TriggerInfoModel(isUI)
            {
                TriggerType = type,
                TriggerTime = (byte)time,
                Name = draft.Name ?? "",
                IsEnable = draft.IsEnabled,
                Order = draft.Order,
                StopIfError = draft.StopIfError
            };
            // Only updates set Id, so the replacement matches the existing entry; a new trigger
            // keeps the id its constructor gives it.
            if (draft.IsUpdate) trigger.Id = draft.TargetTriggerId.Value;
            ApplyTypeSettings(trigger, draft);
            // Uses the model's own save-button rule, so a draft that the UI could not save is
            // rejected here as well.
            if (!trigger.IsEnableSaveButton) throw new InvalidOperationException("The Trigger does not contain all settings required by the application.");
            trigger.UpdateDetail();
            return trigger;
        }

        /// <summary>
        /// Copies keyed string settings into the sub-model for the trigger's type. Missing keys
        /// fall back to the defaults shown, such as "username" and "password" for the API
        /// credential field names. A type without a case here gets no settings and relies only on
        /// the save-button check.
        /// </summary>
        private static void ApplyTypeSettings(TriggerInfoModel trigger, CreateTriggerDraft draft)
        {
            switch (trigger.TriggerType)
            {
                case TriggerTypeEnum.API:
                    // A missing ApiMethod, ApiContentType or ApiContentEncoding becomes POST, JSON
                    // or UTF8 inside the parse helpers; unknown values throw.
                    trigger.TriggerApi.APIUrl = draft.GetSetting("ApiUrl"); trigger.TriggerApi.Method = ParseApiMethod(draft.GetSetting("ApiMethod"));
                    trigger.TriggerApi.HttpContentType = ParseContentType(draft.GetSetting("ApiContentType")); trigger.TriggerApi.HttpContentEncoding = ParseContentEncoding(draft.GetSetting("ApiContentEncoding"));
                    trigger.TriggerApi.Body = draft.GetSetting("ApiBody") ?? ""; trigger.TriggerApi.ApiGetTokenAddress = draft.GetSetting("ApiTokenUrl") ?? "";
                    trigger.TriggerApi.ApiUserNameField = draft.GetSetting("ApiUsernameField") ?? "username"; trigger.TriggerApi.UserName = draft.GetSetting("ApiUsername") ?? "";
                    trigger.TriggerApi.ApiPasswordField = draft.GetSetting("ApiPasswordField") ?? "password"; trigger.TriggerApi.PassWord = draft.GetSetting("ApiPassword") ?? "";
                    trigger.TriggerApi.SendStatus = draft.GetSetting("SendStatus") ?? ""; trigger.TriggerApi.CustomApiHeaderList = ParseHeaders(draft.GetSetting("ApiHeaders")); break;
                case TriggerTypeEnum.CSharpScript:
                    // Blank code is rejected before it reaches the script engine; any non-blank
                    // error string from ValidateTriggerCode also rejects the draft.
                    if (string.IsNullOrWhiteSpace(draft.CSharpContent)) throw new InvalidOperationException("CSharpScript Trigger code is required.");
                    var error = CSharpScriptEngine.ValidateTriggerCode(draft.CSharpContent);
                    if (!string.IsNullOrWhiteSpace(error)) throw new InvalidOperationException("The Trigger is not compatible with CompilerVersion v4.0: " + error);
                    trigger.TriggerCSharpScript.Content = draft.CSharpContent; break;
                case TriggerTypeEnum.File:
                    trigger.TriggerFile.FilePath = draft.GetSetting("FilePath"); trigger.TriggerFile.Args = draft.GetSetting("FileArguments") ?? "";
                    // An unparseable flag such as "yes" takes the default: RunWithoutWindow true,
                    // RunAsAdministrator false, Asynchronous true.
                    trigger.TriggerFile.RunWithoutWindows = ParseBoolean(draft.GetSetting("RunWithoutWindow"), true); trigger.TriggerFile.RunAsAdministrator = ParseBoolean(draft.GetSetting("RunAsAdministrator"), false);
                    trigger.TriggerFile.Asynchronous = ParseBoolean(draft.GetSetting("Asynchronous"), true); trigger.TriggerFile.UserName = draft.GetSetting("FileUsername"); trigger.TriggerFile.PassWord = draft.GetSetting("FilePassword"); trigger.TriggerFile.Domain = draft.GetSetting("FileDomain"); break;
                case TriggerTypeEnum.SendMail:
                    trigger.TriggerSendMail.ToMails = draft.GetSetting("ToEmails"); trigger.TriggerSendMail.FromMail = draft.GetSetting("FromEmail"); trigger.TriggerSendMail.SMTPServer = draft.GetSetting("SmtpServer");
                    // A MailPort of "0", "-5" or "abc" becomes null rather than an error.
                    trigger.TriggerSendMail.MailPort = ParseNullableInteger(draft.GetSetting("MailPort")); trigger.TriggerSendMail.Security = ParseMailSecurity(draft.GetSetting("MailSecurity")); trigger.TriggerSendMail.Username = draft.GetSetting("MailUsername") ?? "";
                    trigger.TriggerSendMail.Password = draft.GetSetting("MailPassword") ?? ""; trigger.TriggerSendMail.Subject = draft.GetSetting("MailSubject"); trigger.TriggerSendMail.Body = draft.GetSetting("MailBody") ?? "";
                    trigger.TriggerSendMail.CC = draft.GetSetting("CcEmails") ?? ""; trigger.TriggerSendMail.SendStatus = draft.GetSetting("SendStatus") ?? ""; trigger.TriggerSendMail.AttachmentExportFile = ParseBoolean(draft.GetSetting("AttachExportFile"), false);
                    trigger.TriggerSendMail.AttactmentFileScript = draft.GetSetting("MailAttachmentScript") ?? ""; trigger.TriggerSendMail.AttachmentFiles = ParseAttachments(draft.GetSetting("MailAttachments")); break;
                case TriggerTypeEnum.DownloadGCP:
                    trigger.TriggerDownloadGCP.GCPKey = draft.GetSetting("GcpKey"); trigger.TriggerDownloadGCP.BucketName = draft.GetSetting("BucketName"); trigger.TriggerDownloadGCP.DownloadFileName = draft.GetSetting("DownloadFileName") ?? "";
                    trigger.TriggerDownloadGCP.OutputFolder = draft.GetSetting("OutputFolder") ?? ""; trigger.TriggerDownloadGCP.FileName = draft.GetSetting("GcpFileName") ?? ""; trigger.TriggerDownloadGCP.Ignore = ParseBoolean(draft.GetSetting("IgnoreIfMissing"), false); trigger.TriggerDownloadGCP.Delete = ParseBoolean(draft.GetSetting("DeleteAfterDownload"), false); break;
                case TriggerTypeEnum.UploadGCP:
                    // A missing UploadFile defaults to the literal placeholder text
                    // "[exportFilePath]".
                    trigger.TriggerUploadGCP.GCPKey = draft.GetSetting("GcpKey"); trigger.TriggerUploadGCP.BucketName = draft.GetSetting("BucketName"); trigger.TriggerUploadGCP.UploadFile = draft.GetSetting("UploadFile") ?? "[exportFilePath]"; trigger.TriggerUploadGCP.FileName = draft.GetSetting("GcpFileName") ?? ""; break;
                case TriggerTypeEnum.ZipAndUnzip:
                    var operation = draft.GetSetting("ZipOperation");
                    // The operation is matched case-insensitively and a null value is rejected;
                    // only "Unzip" in any case sets Unzip to true.
                    if (!string.Equals(operation, "Zip", StringComparison.OrdinalIgnoreCase) && !string.Equals(operation, "Unzip", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ZipOperation must be Zip or Unzip.");
                    trigger.TriggerZipUnZip.Unzip = string.Equals(operation, "Unzip", StringComparison.OrdinalIgnoreCase); trigger.TriggerZipUnZip.FilePath = draft.GetSetting("FilePath") ?? "[importFilePath]";
                    trigger.TriggerZipUnZip.Files = draft.GetSetting("Files") ?? "[exportFilePath]"; trigger.TriggerZipUnZip.OutputFolder = draft.GetSetting("OutputFolder") ?? ""; trigger.TriggerZipUnZip.FileName = draft.GetSetting("ArchiveFileName") ?? ""; trigger.TriggerZipUnZip.Completed = draft.GetSetting("CompletedAction") ?? ""; break;
            }
        }

        /// <summary>
        /// Creates an empty trigger model when the query has none. An add goes through AddTrigger;
        /// an update replaces the first entry with the same id at its position, so the order in the
        /// list is kept.
        /// </summary>
        private static void ApplyToQuery(QueryViewModel target, CreateTriggerDraft draft, TriggerInfoModel trigger)
        {
            if (target.Query.Trigger == null) target.Query.Trigger = new ObdeNix.CrossSync.Models.TriggerModel(false);
            if (!draft.IsUpdate) { target.Query.Trigger.AddTrigger(trigger); return; }
            if (target.Query.Trigger.Triggers == null) throw new InvalidOperationException("The Trigger to update no longer exists.");
            // The loop returns on the first match; if none matches, control falls through to the
            // throw below.
            for (int i = 0; i < target.Query.Trigger.Triggers.Count; i++) if (target.Query.Trigger.Triggers[i].Id == draft.TargetTriggerId.Value) { target.Query.Trigger.Triggers[i] = trigger; return; }
            throw new InvalidOperationException("The Trigger to update no longer exists.");
        }

        /// <summary>
        /// The draft must belong to this query, and an update's target trigger must still exist.
        /// ApplyToQuery repeats the existence check because the list can change between these
        /// calls.
        /// </summary>
        private static void ValidateTarget(QueryViewModel target, CreateTriggerDraft draft)
        {
            if (target == null || target.Query == null || draft == null || target.Query.Id != draft.TargetQueryId) throw new InvalidOperationException("The Trigger owner Query is invalid.");
            if (draft.IsUpdate && (target.Query.Trigger == null || target.Query.Trigger.Triggers == null || !target.Query.Trigger.Triggers.Any(x => x.Id == draft.TargetTriggerId.Value))) throw new InvalidOperationException("The Trigger to update no longer exists in the Query.");
        }

        /// <summary>
        /// Rebuilds the trigger so a draft that stopped being valid after preview is still
        /// rejected, then requires a Trigger change set that needs confirmation and has the same
        /// fingerprint.
        /// </summary>
        private static void ValidateConfirmedPreview(QueryViewModel target, CreateTriggerDraft draft, AssistantChangeSet changeSet, string uiFingerprint)
        {
            ValidateTarget(target, draft); BuildTrigger(draft, false);
            if (changeSet == null || !changeSet.RequiresConfirmation || changeSet.TargetKind != "Trigger") throw new InvalidOperationException("A confirmed Trigger preview is required.");
            if (!string.Equals(changeSet.TargetFingerprint, draft.Fingerprint(uiFingerprint), StringComparison.Ordinal)) throw new InvalidOperationException("The Trigger draft changed after preview. Review it again.");
        }

        /// <summary>
        /// Every successful apply reports Mutated true and the owning query id as a string.
        /// </summary>
        private static CreateQueryApplyResult Success(CreateTriggerDraft draft, string message) { return new CreateQueryApplyResult { Mutated = true, QueryId = draft.TargetQueryId.ToString(), Message = message }; }

        private static TriggerTypeEnum ParseTriggerType(string value)
        {
            TriggerTypeEnum type;
            // TryParse ignores case and accepts numeric text, so "99" parses to an undefined
            // value; IsDefined then rejects it. A null value fails TryParse and throws.
            if (!Enum.TryParse(value, true, out type) || !Enum.IsDefined(typeof(TriggerTypeEnum), type)) throw new InvalidOperationException("Unsupported Trigger type: " + value);
            return type;
        }

        private static TriggerTimeEnum ParseTriggerTime(string value)
        {
            TriggerTimeEnum time;
            // None parses but is rejected, so a trigger always gets a real time.
            if (!Enum.TryParse(value, true, out time) || time == TriggerTimeEnum.None || !Enum.IsDefined(typeof(TriggerTimeEnum), time)) throw new InvalidOperationException("Unsupported Trigger time: " + value);
            return time;
        }

        /// <summary>
        /// Null means POST; input is trimmed and upper-cased, so " patch" maps to 3. Anything
        /// outside the five verbs throws.
        /// </summary>
        private static byte ParseApiMethod(string value) { var method = (value ?? "POST").Trim().ToUpperInvariant(); if (method=="GET") return 0; if(method=="POST") return 1; if(method=="PUT") return 2; if(method=="PATCH") return 3; if(method=="DELETE") return 4; throw new InvalidOperationException("Unsupported API method: "+value); }
        /// <summary>
        /// Hyphens become underscores before matching, so "multipart/form-data" becomes
        /// "MULTIPART/FORM_DATA" and maps to 1; null means JSON and maps to 0.
        /// </summary>
        private static byte ParseContentType(string value) { var r=(value??"JSON").Trim().ToUpperInvariant().Replace("-","_"); if(r=="JSON"||r=="APPLICATION/JSON") return 0; if(r=="FORM_DATA"||r=="MULTIPART/FORM_DATA") return 1; if(r=="FORM_URLENCODED"||r=="X_WWW_FORM_URLENCODED") return 2; throw new InvalidOperationException("Unsupported API content type: "+value); }
        /// <summary>
        /// "utf-8" becomes "UTF_8" and maps to 0; "Shift-JIS" becomes "SHIFT_JIS" and maps to 2;
        /// null means UTF8.
        /// </summary>
        private static byte ParseContentEncoding(string value) { var r=(value??"UTF8").Trim().ToUpperInvariant().Replace("-","_"); if(r=="UTF8"||r=="UTF_8") return 0; if(r=="ASCII") return 1; if(r=="SHIFT_JIS"||r=="SHIFTJIS") return 2; throw new InvalidOperationException("Unsupported API content encoding: "+value); }
        /// <summary>
        /// TLS maps to 1, and blank or SSL maps to 0, in any case; any other text throws.
        /// </summary>
        private static int ParseMailSecurity(string value) { if(string.Equals(value,"TLS",StringComparison.OrdinalIgnoreCase)) return 1; if(string.IsNullOrWhiteSpace(value)||string.Equals(value,"SSL",StringComparison.OrdinalIgnoreCase)) return 0; throw new InvalidOperationException("Mail security must be SSL or TLS."); }
        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any case; anything else, null included,
        /// returns defaultValue.
        /// </summary>
        private static bool ParseBoolean(string value, bool defaultValue) { bool parsed; return bool.TryParse(value,out parsed)?parsed:defaultValue; }
        /// <summary>
        /// Only whole numbers of 1 or more survive; everything else yields null.
        /// </summary>
        private static int? ParseNullableInteger(string value) { int parsed; return int.TryParse(value,out parsed)&&parsed>=1?parsed:(int?)null; }
        /// <summary>
        /// Accepts a JSON object such as {"X-Key":"abc"}, where each property becomes a header with
        /// name X-Key and value abc. Note that Make takes the value first. Blank input gives an
        /// empty collection.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<CustomApiHeaderModel> ParseHeaders(string content)
        {
            var headers=new System.Collections.ObjectModel.ObservableCollection<CustomApiHeaderModel>();
            if(string.IsNullOrWhiteSpace(content)) return headers;
            // Text that is not a JSON object is split on newlines and semicolons instead: "A: 1;
            // B: 2" yields A=1 and B=2, and parts with no colon, or a leading one, are skipped.
            try { var json=Newtonsoft.Json.Linq.JObject.Parse(content); foreach(var kv in json.Properties()) headers.Add(CustomApiHeaderModel.Make(kv.Value.ToString(),kv.Name,null)); return headers; }
            catch(Newtonsoft.Json.JsonException) { foreach(var line in content.Split(new[] {'\n',';'},StringSplitOptions.RemoveEmptyEntries)) { var separator=line.IndexOf(':'); if(separator>0) headers.Add(CustomApiHeaderModel.Make(line.Substring(separator+1).Trim(),line.Substring(0,separator).Trim(),null)); } return headers; }
        }
        /// <summary>
        /// Accepts a JSON array of path strings, or else text split on newline, ';' or '|'. Each
        /// part is trimmed and empty parts are dropped. File.Exists is checked when the trigger is
        /// built, so "a.txt| b.csv" gives two entries, each flagged with whether it existed at that
        /// moment.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<ObdeNix.CrossSync.Models.AttachmentFile> ParseAttachments(string content)
        {
            var files=new System.Collections.ObjectModel.ObservableCollection<ObdeNix.CrossSync.Models.AttachmentFile>();
            if(string.IsNullOrWhiteSpace(content)) return files;
            var paths=new List<string>();
            try { paths.AddRange(Newtonsoft.Json.Linq.JArray.Parse(content).Values<string>()); }
            catch(Newtonsoft.Json.JsonException) { paths.AddRange(content.Split(new[] {'\n',';','|'},StringSplitOptions.RemoveEmptyEntries)); }
            foreach(var path in paths) { var trimmed=(path??"").Trim(); if(trimmed.Length>0) files.Add(new ObdeNix.CrossSync.Models.AttachmentFile(trimmed,System.IO.File.Exists(trimmed))); }
            return files;
        }
    }
}
