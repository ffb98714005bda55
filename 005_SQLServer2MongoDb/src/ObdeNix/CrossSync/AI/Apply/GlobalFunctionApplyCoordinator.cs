/*
 * Previews global function drafts and applies them, guarding against edits made between preview
 * and apply. Preview wraps the draft with a fingerprint supplied by the caller. Each of the three
 * apply paths (the open code editor, the open setting collection, and the saved GeneralSetting
 * list) first requires a change set flagged for confirmation, then compares the target's current
 * fingerprint with the one stored at preview time and throws on any difference. Fingerprint and
 * EditorFingerprint produce the hashes that callers capture for this comparison. The persistent
 * path edits the settings list in place, saves it and then resets the script engine.
 */
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Contracts;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObdeNix.CrossSync.AI.Apply
{
    public sealed class GlobalFunctionApplyCoordinator
    {
        /// <summary>
        /// The fingerprint is stored as given; any apply path later rejects the change set unless
        /// the target's current fingerprint equals it exactly. TargetId is "new" when the draft has
        /// no target id.
        /// </summary>
        public AssistantChangeSet Preview(GlobalFunctionDraft draft, string targetFingerprint)
        {
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));

            return new AssistantChangeSet
            {
                TargetKind = "GlobalFunction",
                TargetId = draft.TargetFunctionId ?? "new",
                TargetFingerprint = targetFingerprint,
                Preview = draft.BuildPreview(),
                RequiresConfirmation = true
            };
        }

        public void ApplyToEditor(GlobalFunctionDraft draft, AssistantChangeSet changeSet, IAssistantGlobalFunctionEditorTarget editor)
        {
            ValidateConfirmation(changeSet);
            if (editor == null || !editor.IsAvailable)
                throw new InvalidOperationException("The Global Function editor used for the preview is no longer open.");
            // Ordinal comparison: the hashes are Base64 strings, so any difference in case is a
            // different fingerprint.
            if (!string.Equals(editor.CurrentFingerprint, changeSet.TargetFingerprint, StringComparison.Ordinal))
                throw new InvalidOperationException("The Global Function editor changed after the preview was created.");
            // Deletes are rejected here only after the confirmation and fingerprint checks have
            // passed.
            if (draft.IsDelete)
                throw new InvalidOperationException("Delete cannot be applied inside the code editor.");
            editor.ApplyFunction(draft.Name, draft.Code);
        }

        public void ApplyToCollection(GlobalFunctionDraft draft, AssistantChangeSet changeSet, IAssistantGlobalFunctionCollectionTarget collection)
        {
            ValidateConfirmation(changeSet);
            if (collection == null || !collection.IsAvailable)
                throw new InvalidOperationException("The Global Function Setting used for the preview is no longer open.");
            if (!string.Equals(collection.CurrentFingerprint, changeSet.TargetFingerprint, StringComparison.Ordinal))
                throw new InvalidOperationException("Global Function Setting changed after the preview was created.");

            // A create without a target id gets a fresh Guid string, but unlike ApplyPersistent
            // the generated id is not written back to the draft.
            if (draft.IsDelete)
                collection.DeleteFunction(draft.TargetFunctionId);
            else if (draft.IsCreate)
                collection.AddFunction(ToModel(draft, draft.TargetFunctionId ?? Guid.NewGuid().ToString()));
            else
                collection.UpdateFunction(draft.TargetFunctionId, ToModel(draft, draft.TargetFunctionId));
        }

        public void ApplyPersistent(GlobalFunctionDraft draft, AssistantChangeSet changeSet)
        {
            ValidateConfirmation(changeSet);
            var functions = GeneralSetting.Instance.SettingData.GlobalFunctions;
            // The fingerprint covers the whole list, so a change to any function, not only the
            // target, blocks the apply.
            if (!string.Equals(Fingerprint(functions), changeSet.TargetFingerprint, StringComparison.Ordinal))
                throw new InvalidOperationException("Global Function configuration changed after the preview was created.");

            var existing = functions.FirstOrDefault(x => string.Equals(x.Id, draft.TargetFunctionId, StringComparison.OrdinalIgnoreCase));
            if (draft.IsDelete)
            {
                if (existing == null)
                    throw new InvalidOperationException("The Global Function to delete no longer exists.");
                functions.Remove(existing);
            }
            else if (draft.IsCreate)
            {
                // The generated id is stored on the draft, so the caller can read the id the new
                // function was saved under.
                if (string.IsNullOrWhiteSpace(draft.TargetFunctionId))
                    draft.TargetFunctionId = Guid.NewGuid().ToString();
                functions.Add(ToModel(draft, draft.TargetFunctionId));
            }
            else
            {
                if (existing == null)
                    throw new InvalidOperationException("The Global Function to update no longer exists.");
                // The update changes the existing model in place and then calls UpdateFunctions on
                // it, as ToModel does for new models.
                existing.Name = draft.Name;
                existing.Code = draft.Code;
                existing.UpdateFunctions();
            }

            // Nothing is saved when a check throws, because every check runs before the list is
            // modified.
            GeneralSetting.Instance.Save();
            CSharpScriptEngine.ResetAll();
        }

        /// <summary>
        /// A null list is treated as empty and null entries are skipped. Sorting by Id and then
        /// Name makes the hash independent of list order. Each entry is written as "Id|Name|Code"
        /// followed by "\n---\n".
        /// </summary>
        public static string Fingerprint(IEnumerable<GlobalFunctionModel> functions)
        {
            var builder = new StringBuilder();
            foreach (var item in (functions ?? Enumerable.Empty<GlobalFunctionModel>())
                .Where(x => x != null)
                .OrderBy(x => x.Id)
                .ThenBy(x => x.Name))
            {
                builder.Append(item.Id).Append('|').Append(item.Name).Append('|').Append(item.Code).Append("\n---\n");
            }
            return Hash(builder.ToString());
        }

        /// <summary>
        /// Null parts become empty strings: id "a", name null and code "x" hash the text "a||x".
        /// This format differs from Fingerprint, so the two hashes are not comparable with each
        /// other.
        /// </summary>
        public static string EditorFingerprint(string id, string name, string code)
        {
            return Hash((id ?? "") + "|" + (name ?? "") + "|" + (code ?? ""));
        }

        private static GlobalFunctionModel ToModel(GlobalFunctionDraft draft, string id)
        {
            var model = new GlobalFunctionModel { Id = id, Name = draft.Name, Code = draft.Code };
            model.UpdateFunctions();
            return model;
        }

        private static void ValidateConfirmation(AssistantChangeSet changeSet)
        {
            if (changeSet == null || !changeSet.RequiresConfirmation)
                throw new InvalidOperationException("A confirmed Global Function preview is required.");
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes, Base64-encoded, which always gives a 44-character string;
        /// null hashes the same as "".
        /// </summary>
        private static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
        }
    }
}
