/*
 * Carries a code model's rewrite of one script field in an open Trigger editor from the request to
 * the edit. FromContext snapshots the editor's field, header and body, and
 * TriggerScriptFieldCodeGenerationService builds the prompt and reduces the reply to a bare body.
 * ProposedContent must then be set from that body. The coordinator's Preview fingerprints the
 * draft together with a UI fingerprint, and ApplyToEditor writes ProposedContent into the editor
 * only after confirmation and only when both fingerprints still match.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObdeNix.CrossSync.AI.Apply
{
    /// <summary>
    /// A new body for one script field of an open Trigger editor (API body, mail body, send
    /// status, zip or GCP action ...), captured together with what the editor showed.
    /// </summary>
    public sealed class TriggerScriptFieldDraft
    {
        public TriggerScriptFieldKind FieldKind { get; set; }
        public short? ActionId { get; set; }
        public string DisplayName { get; set; }
        public string RequiredHeader { get; set; }
        public string CurrentContent { get; set; }
        public string RequestedChange { get; set; }
        public string ProposedContent { get; set; }

        /// <summary>
        /// Throws when no Trigger script editor is open; ProposedContent stays null until the
        /// caller sets it.
        /// </summary>
        public static TriggerScriptFieldDraft FromContext(AssistantContextInfo context, string requestedChange)
        {
            var editor = context == null ? null : context.TriggerScriptEditorTarget;
            if (editor == null || !editor.IsAvailable) throw new InvalidOperationException("No Trigger script field is open.");
            return new TriggerScriptFieldDraft
            {
                FieldKind = editor.FieldKind,
                ActionId = editor.ActionId,
                DisplayName = editor.DisplayName,
                RequiredHeader = editor.RequiredHeader,
                CurrentContent = editor.CurrentContent,
                RequestedChange = requestedChange
            };
        }

        /// <summary>
        /// Hashes the field identity, the captured and proposed bodies and the UI fingerprint with
        /// SHA-256 and returns Base64, so a change to any part, ProposedContent included, changes
        /// the result. A null part adds empty text, so a null ActionId leaves nothing between its
        /// separators.
        /// </summary>
        public string Fingerprint(string uiFingerprint)
        {
            var value = FieldKind + "|" + ActionId + "|" + RequiredHeader + "|" + CurrentContent + "|" + ProposedContent + "|" + uiFingerprint;
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }

        public string BuildPreview()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Update Trigger field: " + DisplayName);
            // The header line is shown only when it is not blank.
            if (!string.IsNullOrWhiteSpace(RequiredHeader)) sb.AppendLine(RequiredHeader);
            sb.AppendLine("```csharp");
            sb.AppendLine(ProposedContent);
            sb.AppendLine("```");
            // Append rather than AppendLine leaves no trailing newline after the closing note.
            sb.Append("The open Trigger editor will be updated; the Trigger is not saved.");
            return sb.ToString();
        }
    }

    public static class TriggerScriptFieldCodeGenerationService
    {
        /// <summary>
        /// The header is sent only as context; if the model repeats it anyway, ParseAndValidate
        /// strips it from the body.
        /// </summary>
        public static List<AiChatRequestMessage> BuildRequest(TriggerScriptFieldDraft draft, AssistantQuestionRoute route, AssistantContextInfo context)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            return new List<AiChatRequestMessage>
            {
                new AiChatRequestMessage { Role = "system", Content =
                    "You edit one script field of an ObdeNix CrossSync Trigger. Return exactly one JSON object without markdown: {\"ContentLines\":string[]}. " +
                    "Each item is one physical source line of the field body only, without the application-owned signature. " +
                    "The runtime uses CSharpCodeProvider CompilerVersion v4.0 and .NET Framework 4.0/C# 4. Do not use interpolation, null-conditional access, expression-bodied members, nameof, async/await or newer syntax. " +
                    "Change only what the request asks and keep the rest of the current body.\n" + AssistantCodeExampleCatalog.Select(route, context) },
                new AiChatRequestMessage { Role = "user", Content =
                    "Field: " + draft.DisplayName + " (" + draft.FieldKind + ")\nSignature (application-owned):\n" + draft.RequiredHeader +
                    "\nCurrent body:\n" + draft.CurrentContent + "\nRequested change:\n" + draft.RequestedChange }
            };
        }

        /// <summary>
        /// Reads ContentLines (or a Content string) and drops a repeated signature wrapper.
        /// </summary>
        public static string ParseAndValidate(string content, TriggerScriptFieldDraft draft)
        {
            if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("The code model returned an empty Trigger field draft.");
            // Only the text from the first '{' to the last '}' is parsed, so wrapping prose is
            // ignored.
            int start = content.IndexOf('{');
            int end = content.LastIndexOf('}');
            if (start < 0 || end <= start) throw new InvalidOperationException("The code model returned invalid Trigger field JSON.");
            JObject model;
            try { model = JObject.Parse(content.Substring(start, end - start + 1)); }
            catch (JsonException ex) { throw new InvalidOperationException("The code model returned invalid Trigger field JSON: " + ex.Message); }
            var lines = model["ContentLines"] as JArray;
            // When ContentLines is present it must be an array of strings only; for example, ["a",
            // 1] is rejected rather than turned into text.
            if (model["ContentLines"] != null && (lines == null || lines.Any(x => x.Type != JTokenType.String))) throw new InvalidOperationException("The code model returned invalid Trigger field ContentLines.");
            // The lines are joined with Environment.NewLine. Without ContentLines the Content
            // string is used, and with neither the body is empty and fails below.
            var body = (lines != null ? string.Join(Environment.NewLine, lines.Select(x => x.Value<string>())) : model.Value<string>("Content") ?? "").Trim();
            var header = draft == null ? null : (draft.RequiredHeader ?? "").Trim();
            // A body that starts with the trimmed header (ordinal compare) is treated as a whole
            // method, and only the text between the first brace after the header and the last
            // brace is kept. For example, header void Run() with reply void Run() { x(); } yields
            // x();.
            if (!string.IsNullOrEmpty(header) && body.StartsWith(header, StringComparison.Ordinal))
            {
                // The search starts at header.Length, so a brace inside the header text is not
                // taken as the opening brace.
                int open = body.IndexOf('{', header.Length);
                int close = body.LastIndexOf('}');
                if (open < 0 || close <= open) throw new InvalidOperationException("The Trigger field wrapper is invalid.");
                body = body.Substring(open + 1, close - open - 1).Trim();
            }
            // An empty body, whether from the reply or from an empty wrapper, is refused rather
            // than written to the editor.
            if (body.Length == 0) throw new InvalidOperationException("The code model did not return a Trigger field body.");
            return body;
        }
    }

    /// <summary>
    /// Writes a confirmed script field draft into the Trigger editor it was made from, only while
    /// that editor still shows what the preview was built on.
    /// </summary>
    public sealed class TriggerScriptFieldApplyCoordinator
    {
        /// <summary>
        /// ProposedContent must already be set. TargetId is the field kind, plus :ActionId when
        /// there is one, for example &lt;FieldKind&gt;:3.
        /// </summary>
        public AssistantChangeSet Preview(TriggerScriptFieldDraft draft, string uiFingerprint)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            if (string.IsNullOrWhiteSpace(draft.ProposedContent)) throw new InvalidOperationException("The Trigger field draft has no proposed content.");
            return new AssistantChangeSet
            {
                TargetKind = "TriggerScriptField",
                TargetId = draft.FieldKind + (draft.ActionId.HasValue ? ":" + draft.ActionId.Value : ""),
                TargetFingerprint = draft.Fingerprint(uiFingerprint),
                Preview = draft.BuildPreview(),
                RequiresConfirmation = true
            };
        }

        /// <summary>
        /// When the decision is not Confirm, this returns an unmutated result before any other
        /// check, even for a null draft.
        /// </summary>
        public CreateQueryApplyResult ApplyToEditor(TriggerScriptFieldDraft draft, AssistantChangeSet changeSet, IAssistantTriggerScriptEditorTarget editor, string expectedFingerprint, CreateQueryApplyDecision decision)
        {
            if (decision != CreateQueryApplyDecision.Confirm) return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." };
            if (draft == null) throw new ArgumentNullException("draft");
            // The change set must be a confirmation preview made for a Trigger field.
            if (changeSet == null || !changeSet.RequiresConfirmation || changeSet.TargetKind != "TriggerScriptField") throw new InvalidOperationException("A confirmed Trigger field preview is required.");
            if (editor == null || !editor.IsAvailable) throw new InvalidOperationException("The Trigger field editor used for the preview is no longer open.");
            // The editor must show the same field kind and action id as at preview, so an editor
            // switched to another field is refused.
            if (editor.FieldKind != draft.FieldKind || editor.ActionId != draft.ActionId) throw new InvalidOperationException("The open Trigger field does not match the preview.");
            // Recomputing the draft fingerprint with the expected UI fingerprint catches edits to
            // the draft since the preview, or a different expected fingerprint.
            if (!string.Equals(changeSet.TargetFingerprint, draft.Fingerprint(expectedFingerprint), StringComparison.Ordinal)) throw new InvalidOperationException("The Trigger field draft changed after preview. Review it again.");
            // The editor's live fingerprint must still equal the one from the preview, so edits
            // made in the editor meanwhile block the write.
            if (!string.Equals(editor.CurrentFingerprint, expectedFingerprint, StringComparison.Ordinal)) throw new InvalidOperationException("The open Trigger field changed after preview. Review the change again.");
            // The write happens only after every check above has passed, so a failed check leaves
            // the editor untouched.
            editor.ApplyContent(draft.ProposedContent);
            return new CreateQueryApplyResult { Mutated = true, Message = "The open Trigger field was updated and was not saved." };
        }
    }
}
