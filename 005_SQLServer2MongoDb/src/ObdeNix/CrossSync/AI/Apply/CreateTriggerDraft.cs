/*
 * Describes one trigger to add to, or update on, an existing query. The draft is built either from
 * a finished Create Trigger conversation or from an existing CSharpScript trigger. All
 * conversation facts are kept in Settings for the type-specific options. The original
 * stop-on-error flag and script body are kept so an update can show old and new values. The draft
 * yields a SHA-256 fingerprint and a Markdown preview, and TryApplyConfiguration lets a later
 * question route change StopIfError after the draft exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Contracts;

namespace ObdeNix.CrossSync.AI.Apply
{
    public sealed class CreateTriggerDraft
    {
        public Guid TargetQueryId { get; set; }
        public string TargetQueryName { get; set; }
        public Guid? TargetTriggerId { get; set; }
        public string TriggerType { get; set; }
        public string TriggerTime { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public int Order { get; set; }
        public bool StopIfError { get; set; }
        /// <summary>
        /// Null for a conversation draft until TryApplyConfiguration first changes StopIfError.
        /// FromExisting sets it to the trigger's stored flag.
        /// </summary>
        public bool? OriginalStopIfError { get; set; }
        public string Requirements { get; set; }
        /// <summary>
        /// Set only by FromExisting. The preview shows it as the current body when updating.
        /// </summary>
        public string OriginalCSharpContent { get; set; }
        public string CSharpContent { get; set; }
        public Dictionary<string, string> Settings { get; set; }

        public CreateTriggerDraft()
        {
            IsEnabled = true;
            // The default dictionary matches keys case-insensitively, so GetSetting("apiurl")
            // finds "ApiUrl". FromState replaces it with the copied facts, whose key matching is
            // decided by CopyFacts.
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws for an incomplete state or a target without a Query. Missing or unparseable
        /// values fall back to defaults: enabled true, order 0, StopIfError false. For example, a
        /// TriggerOrder of "2a" gives 0. TargetTriggerId stays null, so the draft is a create, and
        /// Settings holds the whole fact copy, including the keys read here.
        /// </summary>
        public static CreateTriggerDraft FromState(CreateTriggerConversationState state,
            SQLServer2MongoDb.ViewModels.QueryViewModel target)
        {
            if (state == null || !state.IsComplete)
                throw new InvalidOperationException("The Create Trigger draft is incomplete.");
            if (target == null || target.Query == null)
                throw new InvalidOperationException("The owner Query could not be identified.");
            var values = state.CopyFacts();
            return new CreateTriggerDraft
            {
                TargetQueryId = target.Query.Id,
                TargetQueryName = target.Query.Name,
                TriggerType = Get(values, "TriggerType"),
                TriggerTime = Get(values, "TriggerTime"),
                Name = Get(values, "TriggerName"),
                IsEnabled = ParseBoolean(Get(values, "TriggerEnabled"), true),
                Order = ParseInteger(Get(values, "TriggerOrder"), 0),
                StopIfError = ParseBoolean(Get(values, "StopIfError"), false),
                Requirements = Get(values, "TriggerRequirements"),
                CSharpContent = Get(values, "TriggerCode"),
                Settings = values
            };
        }

        /// <summary>
        /// Accepts only CSharpScript triggers that have a script. The numeric TriggerTime is cast
        /// to TriggerTimeEnum to get its name. The current and original values of StopIfError and
        /// of the code start equal, so the preview shows no change until one is edited. The
        /// separate triggerId makes IsUpdate true. Settings stays the empty default dictionary.
        /// </summary>
        public static CreateTriggerDraft FromExisting(SQLServer2MongoDb.ViewModels.QueryViewModel target,
            ObdeNix.CrossSync.Models.TriggerModel.TriggerInfoModel trigger, Guid triggerId, string requirements)
        {
            if (target == null || target.Query == null || trigger == null ||
                trigger.TriggerType != SQLServer2MongoDb.Base.Enum.TriggerTypeEnum.CSharpScript ||
                trigger.TriggerCSharpScript == null)
                throw new InvalidOperationException("The CSharpScript Trigger to update could not be identified.");
            return new CreateTriggerDraft
            {
                TargetQueryId = target.Query.Id,
                TargetQueryName = target.Query.Name,
                TargetTriggerId = triggerId,
                TriggerType = trigger.TriggerType.ToString(),
                TriggerTime = ((SQLServer2MongoDb.Base.Enum.TriggerTimeEnum)trigger.TriggerTime).ToString(),
                Name = trigger.Name,
                IsEnabled = trigger.IsEnable,
                Order = trigger.Order,
                StopIfError = trigger.StopIfError,
                OriginalStopIfError = trigger.StopIfError,
                Requirements = requirements,
                OriginalCSharpContent = trigger.TriggerCSharpScript.Content,
                CSharpContent = trigger.TriggerCSharpScript.Content
            };
        }

        public bool IsUpdate { get { return TargetTriggerId.HasValue; } }

        /// <summary>
        /// Returns false when the route carries no StopIfError value, and throws when the value is
        /// not accepted by bool.TryParse (so "True" works but "yes" throws). The first change
        /// records the prior value as the original, and later changes keep that first original. For
        /// example, false, then "true", then "false" leaves Original=false and StopIfError=false.
        /// </summary>
        public bool TryApplyConfiguration(AssistantQuestionRoute route)
        {
            string rawValue;
            if (route == null || route.CollectedInformation == null ||
                !route.CollectedInformation.TryGetValue("StopIfError", out rawValue))
                return false;
            bool value;
            if (!bool.TryParse(rawValue, out value))
                throw new InvalidOperationException("StopIfError must be true or false.");
            if (!OriginalStopIfError.HasValue) OriginalStopIfError = StopIfError;
            StopIfError = value;
            return true;
        }

        public string GetSetting(string key) { return Get(Settings, key); }

        /// <summary>
        /// The caller's uiFingerprint is part of the hash, so a change in UI state also breaks a
        /// match. Null nullable fields append nothing between their separators. Settings are sorted
        /// by key, ignoring case, so the dictionary's enumeration order cannot change the hash.
        /// </summary>
        public string Fingerprint(string uiFingerprint)
        {
            var value = new StringBuilder();
            value.Append(TargetQueryId).Append('|').Append(TargetQueryName).Append('|')
                .Append(TargetTriggerId).Append('|')
                .Append(TriggerType).Append('|').Append(TriggerTime).Append('|').Append(Name).Append('|')
                .Append(IsEnabled).Append('|').Append(Order).Append('|').Append(OriginalStopIfError)
                .Append('|').Append(StopIfError).Append('|')
                .Append(Requirements).Append('|').Append(OriginalCSharpContent).Append('|').Append(CSharpContent)
                .Append('|').Append(uiFingerprint);
            foreach (KeyValuePair<string, string> setting in (Settings ?? new Dictionary<string, string>())
                     .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                value.Append('|').Append(setting.Key).Append('=').Append(setting.Value);
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString())));
        }

        public string BuildPreview()
        {
            var preview = new StringBuilder();
            // IsUpdate chooses the heading here and the closing sentence at the end.
            preview.AppendLine(IsUpdate ? "### Update Trigger" : "### Create Trigger");
            preview.AppendLine();
            preview.AppendLine("- Query: " + TargetQueryName);
            preview.AppendLine("- Name: " + (string.IsNullOrWhiteSpace(Name) ? "[automatic detail]" : Name));
            preview.AppendLine("- Type: " + TriggerType);
            preview.AppendLine("- Run when: " + TriggerTime);
            preview.AppendLine("- Enabled: " + IsEnabled);
            preview.AppendLine("- Order: " + Order);
            // Shows "old -> new" only when an original is known and differs. Otherwise only the
            // current value is printed.
            if (OriginalStopIfError.HasValue && OriginalStopIfError.Value != StopIfError)
                preview.AppendLine("- Stop Query if there are errors: " +
                    OriginalStopIfError.Value + " -> " + StopIfError);
            else preview.AppendLine("- Stop Query if there are errors: " + StopIfError);
            AppendTypePreview(preview);
            // The warning needs all three conditions: CSharpScript type, BeforeSyncing time, and
            // the exact text "data.items" in the code. The search is ordinal, so "Data.Items" does
            // not trigger the warning.
            if (string.Equals(TriggerType, "CSharpScript", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(TriggerTime, "BeforeSyncing", StringComparison.OrdinalIgnoreCase) &&
                (CSharpContent ?? "").IndexOf("data.items", StringComparison.Ordinal) >= 0)
            {
                preview.AppendLine();
                preview.AppendLine(
                    "> Warning: this Before Sync Trigger accesses data.items, so this Query cannot use Memory Optimization while the Trigger is enabled.");
            }
            preview.AppendLine();
            preview.Append(IsUpdate
                ? "The Trigger code will be updated but will not be run or tested."
                : "The Trigger will be added but will not be run or tested.");
            return preview.ToString();
        }

        /// <summary>
        /// TriggerType is matched against fixed names, ignoring case, and an unrecognised type adds
        /// nothing. Passwords are shown only as "[provided]". Other values go through Append, which
        /// skips blanks and passes the value through AiRedactor.Redact.
        /// </summary>
        private void AppendTypePreview(StringBuilder preview)
        {
            if (string.Equals(TriggerType, "API", StringComparison.OrdinalIgnoreCase))
            {
                Append(preview, "API URL", GetSetting("ApiUrl"));
                Append(preview, "Method", GetSetting("ApiMethod"));
                Append(preview, "Content type", GetSetting("ApiContentType"));
                Append(preview, "Body", GetSetting("ApiBody"));
                Append(preview, "Headers", GetSetting("ApiHeaders"));
                Append(preview, "Token URL", GetSetting("ApiTokenUrl"));
                Append(preview, "Username", GetSetting("ApiUsername"));
                if (!string.IsNullOrWhiteSpace(GetSetting("ApiPassword")))
                    Append(preview, "Password", "[provided]");
                Append(preview, "Send status", GetSetting("SendStatus"));
            }
            else if (string.Equals(TriggerType, "CSharpScript", StringComparison.OrdinalIgnoreCase))
            {
                // An update prints the stored body first, then the proposed one, so the two can be
                // compared.
                if (IsUpdate)
                {
                    preview.AppendLine();
                    preview.AppendLine("Current body:");
                    preview.AppendLine("```csharp");
                    preview.AppendLine(OriginalCSharpContent ?? "");
                    preview.AppendLine("```");
                    preview.AppendLine("Proposed body:");
                }
                preview.AppendLine();
                preview.AppendLine("```csharp");
                // The content is only a method body, so the preview wraps it in the Handle
                // signature and braces.
                preview.AppendLine("public object Handle(dynamic data)");
                preview.AppendLine("{");
                preview.AppendLine(CSharpContent ?? "");
                preview.AppendLine("}");
                preview.AppendLine("```");
            }
            else if (string.Equals(TriggerType, "File", StringComparison.OrdinalIgnoreCase))
            {
                Append(preview, "File", GetSetting("FilePath"));
                Append(preview, "Arguments", GetSetting("FileArguments"));
                Append(preview, "Run without window", GetSetting("RunWithoutWindow"));
                Append(preview, "Run as administrator", GetSetting("RunAsAdministrator"));
                Append(preview, "Asynchronous", GetSetting("Asynchronous"));
            }
            else if (string.Equals(TriggerType, "SendMail", StringComparison.OrdinalIgnoreCase))
            {
                Append(preview, "To", GetSetting("ToEmails"));
                Append(preview, "CC", GetSetting("CcEmails"));
                Append(preview, "From", GetSetting("FromEmail"));
                // The server and port are always joined with ':'. For example, with only port 587
                // set the line reads ":587", and with neither set it is ":", which is not blank,
                // so the line is still written.
                Append(preview, "SMTP", GetSetting("SmtpServer") + ":" + GetSetting("MailPort"));
                Append(preview, "Subject", GetSetting("MailSubject"));
                Append(preview, "Body", GetSetting("MailBody"));
                if (!string.IsNullOrWhiteSpace(GetSetting("MailPassword")))
                    Append(preview, "Password", "[provided]");
            }
            else if (string.Equals(TriggerType, "DownloadGCP", StringComparison.OrdinalIgnoreCase))
            {
                Append(preview, "GCP key", GetSetting("GcpKey"));
                Append(preview, "Bucket", GetSetting("BucketName"));
                Append(preview, "Download file", GetSetting("DownloadFileName"));
                Append(preview, "Output folder", GetSetting("OutputFolder"));
                Append(preview, "Output file name", GetSetting("GcpFileName"));
            }
            else if (string.Equals(TriggerType, "UploadGCP", StringComparison.OrdinalIgnoreCase))
            {
                Append(preview, "GCP key", GetSetting("GcpKey"));
                Append(preview, "Bucket", GetSetting("BucketName"));
                Append(preview, "Upload file", GetSetting("UploadFile"));
                Append(preview, "Remote file name", GetSetting("GcpFileName"));
            }
            else if (string.Equals(TriggerType, "ZipAndUnzip", StringComparison.OrdinalIgnoreCase))
            {
                Append(preview, "Operation", GetSetting("ZipOperation"));
                Append(preview, "Input archive", GetSetting("FilePath"));
                Append(preview, "Input files", GetSetting("Files"));
                Append(preview, "Output folder", GetSetting("OutputFolder"));
                Append(preview, "Archive file", GetSetting("ArchiveFileName"));
                Append(preview, "Completed action", GetSetting("CompletedAction"));
            }
        }

        /// <summary>
        /// Blank or whitespace values are left out of the preview entirely.
        /// </summary>
        private static void Append(StringBuilder preview, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                preview.AppendLine("- " + label + ": " + AiRedactor.Redact(value));
        }

        /// <summary>
        /// Returns null both for a null dictionary and for a missing key.
        /// </summary>
        private static string Get(IDictionary<string, string> values, string key)
        {
            string value;
            return values != null && values.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Falls back to the default for null or unparseable input. bool.TryParse accepts only true
        /// or false, in any case.
        /// </summary>
        private static bool ParseBoolean(string value, bool defaultValue)
        {
            bool parsed; return bool.TryParse(value, out parsed) ? parsed : defaultValue;
        }

        private static int ParseInteger(string value, int defaultValue)
        {
            int parsed; return int.TryParse(value, out parsed) ? parsed : defaultValue;
        }
    }
}
