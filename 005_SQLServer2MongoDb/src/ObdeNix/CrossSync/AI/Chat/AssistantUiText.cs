/*
 * Maps a fixed set of message keys to user-visible text in English, Vietnamese and Japanese, and
 * returns the text for a loosely written language value. A static dictionary with ordinal
 * comparison stores each key's three translations as an array in a fixed column order, built by
 * Texts. Get finds the row, takes the column that LanguageIndex works out from the language value,
 * and runs string.Format only when arguments are passed. NormalizeNotificationLanguage uses the
 * same LanguageIndex test but returns a two-letter code, so both public methods agree on which
 * language a value means. All members are static, and the shown code only reads the table after
 * the type is initialised.
 */
using System;
using System.Collections.Generic;

namespace ObdeNix.CrossSync.AI.Chat
{
    /// <summary>
    /// Short, static strings the user can see while the assistant works (progress
    /// phases, confirmations and errors). These are in English, Vietnamese
    /// and Japanese, chosen by the language passed in.
    ///
    /// The strings are keyed rather than inlined at every call site, which is what
    /// keeps the three languages from drifting apart.
    /// </summary>
    public static class AssistantUiText
    {
        // Activity phases, shown while a reply is being produced.
        public const string ProgressProcessing = "ProgressProcessing";
        /// <summary>
        /// Like ProgressProcessing above, each progress constant holds its own name as its value.
        /// That same string is a key in Values, so passing the constant to Get finds a row. If a
        /// constant and its dictionary key stop matching in spelling or case, Get returns the raw
        /// key text. It does not throw, so the mismatch shows only on screen.
        /// </summary>
        public const string ProgressResolvingContext = "ProgressResolvingContext";
        public const string ProgressReadingSchema = "ProgressReadingSchema";
        public const string ProgressCheckingDestinationIndexes = "ProgressCheckingDestinationIndexes";
        public const string ProgressSearchingDocumentation = "ProgressSearchingDocumentation";
        public const string ProgressPreparingContext = "ProgressPreparingContext";
        public const string ProgressWaitingForAi = "ProgressWaitingForAi";
        public const string ProgressGeneratingResponse = "ProgressGeneratingResponse";
        public const string ProgressReadingConverter = "ProgressReadingConverter";
        public const string ProgressGeneratingChange = "ProgressGeneratingChange";
        public const string ProgressValidatingCode = "ProgressValidatingCode";
        public const string ProgressBuildingPreview = "ProgressBuildingPreview";
        /// <summary>
        /// This is the last of the thirteen progress keys, and each one has a matching row in
        /// Values. A new phase needs both a constant here and a row with exactly the same string. A
        /// constant alone makes Get return the key name instead of translated text.
        /// </summary>
        public const string ProgressTryingAnotherModel = "ProgressTryingAnotherModel";

        /// <summary>
        /// Each value is a three-element array in this order: 0 English, 1 Vietnamese, 2 Japanese,
        /// which is the index order LanguageIndex returns. A row written in another order would
        /// show the wrong language and raise no error. StringComparer.Ordinal makes lookups exact
        /// and case-sensitive, so "queryCreated" does not find "QueryCreated". The collection
        /// initializer calls Add for each entry, so a repeated key throws during type
        /// initialisation, and every later use of the class then fails. Every placeholder a row
        /// uses, such as {0} or {1}, should appear in all three texts, because the same arguments
        /// are formatted into whichever column is chosen.
        /// </summary>
        static readonly Dictionary<string, string[]> Values = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            // Global Function chat messages.
            { "ReviewGlobalFunctionChanges", Texts("Review the proposed Global Function changes below. Select Apply or Cancel.", "Hãy kiểm tra thay đổi Global Function bên dưới rồi chọn Apply hoặc Cancel.", "以下の Global Function の変更案を確認し、Apply または Cancel を選択してください。") },
            { "UnablePrepareGlobalFunctionPreview", Texts("Unable to prepare a valid Global Function preview. No changes were applied. {0}", "Không thể tạo bản xem trước Global Function hợp lệ. Không có thay đổi nào được áp dụng. {0}", "有効な Global Function のプレビューを作成できません。変更は適用されていません。{0}") },
            { "UnableIdentifyGlobalFunction", Texts("Unable to identify the Global Function to change. Open its editor or specify the exact group or method name.", "Không thể xác định Global Function cần thay đổi. Hãy mở editor hoặc ghi rõ tên group hay method.", "変更する Global Function を特定できません。エディターを開くか、グループ名またはメソッド名を正確に指定してください。") },
            { "GlobalFunctionEditorUpdated", Texts("The generated code was inserted into the open Global Function editor. Select Save in that dialog to keep it.", "Code đã được chèn vào Global Function editor đang mở. Hãy chọn Save trong dialog đó để lưu.", "生成したコードを開いている Global Function エディターに挿入しました。保存するにはそのダイアログで Save を選択してください。") },
            { "GlobalFunctionSaved", Texts("Global Function '{0}' was saved.", "Global Function '{0}' đã được lưu.", "Global Function '{0}' を保存しました。") },
            { "GlobalFunctionDeleted", Texts("Global Function '{0}' was deleted.", "Global Function '{0}' đã được xóa.", "Global Function '{0}' を削除しました。") },
            { "UnableApplyGlobalFunction", Texts("Unable to apply the Global Function changes. No success was recorded. {0}", "Không thể áp dụng thay đổi Global Function. Hệ thống không ghi nhận thành công. {0}", "Global Function の変更を適用できません。成功として記録されていません。{0}") },
            { "GlobalFunctionChangesCancelled", Texts("Global Function changes were not applied.", "Thay đổi Global Function chưa được áp dụng.", "Global Function の変更は適用されませんでした。") },

            { "ProgressProcessing", Texts("Processing your request…", "Đang xử lý yêu cầu…", "リクエストを処理しています…") },
            { "ProgressResolvingContext", Texts("Resolving Query context…", "Đang xác định ngữ cảnh Query…", "Query コンテキストを確認しています…") },
            { "ProgressReadingSchema", Texts("Reading source schema…", "Đang đọc cấu trúc dữ liệu nguồn…", "ソーススキーマを読み込んでいます…") },
            { "ProgressCheckingDestinationIndexes", Texts("Checking destination Key field indexes…", "Đang kiểm tra index của Key field trên destination…", "宛先の Key field インデックスを確認しています…") },
            { "ProgressSearchingDocumentation", Texts("Searching documentation…", "Đang tìm tài liệu hướng dẫn…", "ドキュメントを検索しています…") },
            { "ProgressPreparingContext", Texts("Preparing relevant context…", "Đang chuẩn bị ngữ cảnh liên quan…", "関連コンテキストを準備しています…") },
            { "ProgressWaitingForAi", Texts("Waiting for AI response…", "Đang chờ AI phản hồi…", "AI の応答を待っています…") },
            { "ProgressGeneratingResponse", Texts("Generating response…", "AI đang tạo câu trả lời…", "回答を生成しています…") },
            { "ProgressReadingConverter", Texts("Reading the current converter…", "Đang đọc converter hiện tại…", "現在のコンバーターを読み込んでいます…") },
            { "ProgressGeneratingChange", Texts("Generating change draft…", "Đang tạo bản thay đổi…", "変更案を生成しています…") },
            { "ProgressValidatingCode", Texts("Validating generated code…", "Đang kiểm tra code được tạo…", "生成されたコードを検証しています…") },
            { "ProgressBuildingPreview", Texts("Building change preview…", "Đang tạo bản xem trước…", "変更プレビューを作成しています…") },
            { "ProgressTryingAnotherModel", Texts("Trying another model…", "Đang thử model khác…", "別のモデルを試しています…") },
            { "PreviewPending", Texts("A Query change preview is waiting for confirmation. Select Apply or Cancel before continuing.",
                "Một bản xem trước thay đổi Query đang chờ xác nhận. Hãy chọn Apply hoặc Cancel trước khi tiếp tục.",
                "Query 変更のプレビューが確認待ちです。続行する前に Apply または Cancel を選択してください。") },
            { "UnsupportedApply", Texts("Automatic Apply does not support this Query change. No changes were applied.",
                "Automatic Apply không hỗ trợ thay đổi Query này. Không có thay đổi nào được áp dụng.",
                "Automatic Apply はこの Query の変更をサポートしていません。変更は適用されませんでした。") },
            { "NeedDiagnosticEvidence", Texts("More diagnostic evidence may be needed. Choose whether to read the latest Query error log, paste a log, or continue without log evidence.",
                "Có thể cần thêm dữ liệu chẩn đoán. Hãy chọn đọc error log mới nhất của Query, dán log hoặc tiếp tục mà không có log.",
                "追加の診断情報が必要な場合があります。最新の Query エラーログを読む、ログを貼り付ける、またはログなしで続行するか選択してください。") },
            { "Stopped", Texts("[Stopped]", "[Đã dừng]", "[停止しました]") },
            { "UnablePrepareConverterPreview", Texts("Unable to prepare a valid C# converter preview: {0}",
                "Không thể tạo bản xem trước C# converter hợp lệ: {0}",
                "有効な C# コンバーターのプレビューを作成できません: {0}") },
            { "UnableIdentifyQueryUpdate", Texts("Unable to identify the Query to update. Select a Query or focus a dialog owned by that Query, then try again.",
                "Không thể xác định Query cần cập nhật. Hãy chọn Query hoặc focus vào dialog thuộc Query đó rồi thử lại.",
                "更新対象の Query を特定できません。Query を選択するか、その Query に属するダイアログをフォーカスして再試行してください。") },
            { "UnableIdentifyConverter", Texts("Unable to identify the converter to update from the current Query configuration. Open its converter editor or specify the exact destination field, then try again.",
                "Không thể xác định converter cần cập nhật từ cấu hình Query hiện tại. Hãy mở editor của converter hoặc chỉ rõ destination field rồi thử lại.",
                "現在の Query 設定から更新対象のコンバーターを特定できません。コンバーターエディターを開くか、正確な destination field を指定して再試行してください。") },
            { "ConverterOptimizationUnchanged", Texts("No safe converter optimization produced a code change. Nothing was applied.",
                "Không tìm thấy cải tiến converter an toàn nào làm thay đổi code. Không có thay đổi nào được áp dụng.",
                "安全に適用できるコンバーター最適化によるコード変更はありませんでした。変更は適用されていません。") },
            { "TriggerOptimizationUnchanged", Texts("No safe Trigger optimization produced a code change. Nothing was applied.",
                "Không tìm thấy cải tiến Trigger an toàn nào làm thay đổi code. Không có thay đổi nào được áp dụng.",
                "安全に適用できる Trigger 最適化によるコード変更はありませんでした。変更は適用されていません。") },
            { "MultipleConverters", Texts("Multiple converters match the request: {0}. Specify the destination field to update.",
                "Có nhiều converter phù hợp với yêu cầu: {0}. Hãy chỉ rõ destination field cần cập nhật.",
                "リクエストに一致するコンバーターが複数あります: {0}。更新する destination field を指定してください。") },
            { "ReviewChanges", Texts("Review the proposed Query changes below. Select Apply or Cancel.",
                "Hãy kiểm tra các thay đổi Query đề xuất bên dưới rồi chọn Apply hoặc Cancel.",
                "以下の Query 変更案を確認し、Apply または Cancel を選択してください。") },
            { "UnablePrepareQueryPreview", Texts("Unable to prepare a valid Query change preview. No changes were applied. {0}",
                "Không thể tạo bản xem trước thay đổi Query hợp lệ. Không có thay đổi nào được áp dụng. {0}",
                "有効な Query 変更プレビューを作成できません。変更は適用されませんでした。{0}") },
            { "UnsupportedChangeRequest", Texts("This request is not supported for automatic apply yet. No changes were applied. {0}",
                "Yêu cầu này ứng dụng chưa hỗ trợ áp dụng tự động. Không có thay đổi nào được áp dụng. {0}",
                "このリクエストはまだ自動適用に対応していません。変更は適用されていません。{0}") },
            { "UnsupportedCreateQueryDatasource", Texts("Create Query can currently apply an Excel, CSV or JSON file source, to an Excel, CSV or JSON file or to a MongoDB, SQL Server or MySQL table. No changes were applied.",
                "Create Query hiện áp dụng được nguồn file Excel, CSV hoặc JSON, ghi ra file Excel, CSV, JSON hoặc bảng MongoDB, SQL Server, MySQL. Không có thay đổi nào được áp dụng.",
                "Create Query は現在、Excel、CSV、JSON のファイルソースから、Excel、CSV、JSON のファイルまたは MongoDB、SQL Server、MySQL のテーブルへの適用に対応しています。変更は適用されていません。") },
            { "SourceColumnsUnavailable", Texts("Could not read the columns of source '{0}': {1} No Query was created.",
                "Không đọc được danh sách cột của nguồn '{0}': {1} Chưa Query nào được tạo.",
                "ソース '{0}' の列を読み取れませんでした: {1} Query は作成されていません。") },
            { "DestinationFieldsMissing", Texts("These source columns have no matching field in '{1}' and will not be synchronised: {0}. Map them by hand after Apply, or check the destination object.",
                "Các cột nguồn sau không có field tương ứng trong '{1}' nên sẽ không được đồng bộ: {0}. Hãy tự map sau khi Apply, hoặc kiểm tra lại đối tượng đích.",
                "次のソース列は '{1}' に対応するフィールドがないため同期されません: {0}。Apply 後に手動でマッピングするか、宛先オブジェクトを確認してください。") },
            { "DestinationTableMissing", Texts("The destination table '{0}' does not exist in database '{1}'. CrossSync does not create tables, so create it first and then ask again. No Query was created.",
                "Bảng đích '{0}' không tồn tại trong database '{1}'. CrossSync không tạo bảng, bạn hãy tạo bảng trước rồi yêu cầu lại. Chưa Query nào được tạo.",
                "宛先テーブル '{0}' はデータベース '{1}' に存在しません。CrossSync はテーブルを作成しないため、先に作成してから再度依頼してください。Query は作成されていません。") },
            { "DestinationTableUnverified", Texts("Could not verify that the destination table '{0}' exists: {1} The Query can still be created, but check the table name before running it.",
                "Không xác minh được bảng đích '{0}' có tồn tại hay không: {1} Vẫn tạo Query được, nhưng hãy kiểm tra lại tên bảng trước khi chạy.",
                "宛先テーブル '{0}' の存在を確認できませんでした: {1} Query の作成は可能ですが、実行前にテーブル名を確認してください。") },
            { "ChooseDestinationConnection", Texts("These destination connections are already used by other Queries. Reply with a number to pick one, or send a new connection string:{0}{1}",
                "Các connection đích dưới đây đang được Query khác dùng. Trả lời bằng số để chọn, hoặc gửi connection string mới:{0}{1}",
                "他の Query が使用中の宛先接続です。番号で選ぶか、新しい接続文字列を送ってください:{0}{1}") },
            { "QueryUpdated", Texts("Query '{0}' was updated. It was not run or tested.",
                "Query '{0}' đã được cập nhật. Query chưa được chạy hoặc test.",
                "Query '{0}' を更新しました。実行もテストもしていません。") },
            { "ConverterEditorUpdated", Texts("The generated code was inserted into the open converter editor. Select Save in that dialog to keep it.",
                "Code đã được chèn vào converter editor đang mở. Hãy chọn Save trên dialog đó để giữ thay đổi.",
                "生成したコードを開いているコンバーターエディターに挿入しました。保持するには、そのダイアログで Save を選択してください。") },
            { "QuerySettingDraftUpdated", Texts("The open Query Setting was updated in memory. Select Finish to save it or Cancel to discard it.",
                "Giao diện Query Setting đang mở đã được cập nhật trong bộ nhớ. Hãy chọn Finish để lưu hoặc Cancel để hủy.",
                "開いている Query Setting をメモリ上で更新しました。保存するには Finish、破棄するには Cancel を選択してください。") },
            { "QueryCreated", Texts("Query '{0}' was created. It was not run or tested.",
                "Query '{0}' đã được tạo. Query chưa được chạy hoặc test.",
                "Query '{0}' を作成しました。実行もテストもしていません。") },
            { "UnableApplyQuery", Texts("Unable to apply the Query changes. No success was recorded. {0}",
                "Không thể áp dụng thay đổi Query. Hệ thống không ghi nhận thành công. {0}",
                "Query の変更を適用できません。成功として記録されていません。{0}") },
            { "UnableApplyCreateQuery", Texts("Unable to apply the Create Query draft: {0}",
                "Không thể áp dụng bản nháp Create Query: {0}",
                "Create Query のドラフトを適用できません: {0}") },
            { "QueryChangesCancelled", Texts("Query changes were not applied.",
                "Các thay đổi Query chưa được áp dụng.",
                "Query の変更は適用されませんでした。") },
            { "CreateQueryChangesCancelled", Texts("Create Query changes were not applied. The draft remains available in this chat.",
                "Các thay đổi Create Query chưa được áp dụng. Bản nháp vẫn được giữ trong cuộc chat này.",
                "Create Query の変更は適用されませんでした。ドラフトはこのチャットに保持されています。") },
            { "UnableIdentifyTriggerQuery", Texts("Unable to identify the Query that will own the Trigger. Select a Query or focus its Trigger dialog, then try again.",
                "Không thể xác định Query sẽ chứa Trigger. Hãy chọn Query hoặc focus vào dialog Trigger của Query đó rồi thử lại.",
                "Trigger を追加する Query を特定できません。Query を選択するか、その Trigger ダイアログをフォーカスして再試行してください。") },
            { "UnableIdentifyTrigger", Texts("Unable to identify the CSharpScript Trigger to update. Open its editor or specify the exact Trigger name, then try again.",
                "Không thể xác định CSharpScript Trigger cần cập nhật. Hãy mở editor của Trigger đó hoặc chỉ rõ tên Trigger rồi thử lại.",
                "更新する CSharpScript Trigger を特定できません。対象のエディターを開くか、正確な Trigger 名を指定して再試行してください。") },
            { "ReviewTriggerChanges", Texts("Review the proposed Trigger below. Select Apply or Cancel.",
                "Hãy kiểm tra Trigger đề xuất bên dưới rồi chọn Apply hoặc Cancel.",
                "以下の Trigger 案を確認し、Apply または Cancel を選択してください。") },
            { "ReviewTriggerScriptFieldChanges", Texts("Review the proposed Trigger field code below. Select Apply or Cancel.",
                "Hãy kiểm tra code đề xuất cho trường Trigger bên dưới rồi chọn Apply hoặc Cancel.",
                "以下の Trigger フィールドコード案を確認し、Apply または Cancel を選択してください。") },
            { "UnablePrepareTriggerScriptFieldPreview", Texts("Unable to prepare a valid Trigger field preview. No changes were applied. {0}",
                "Không thể tạo bản xem trước hợp lệ cho trường Trigger. Không có thay đổi nào được áp dụng. {0}",
                "有効な Trigger フィールドのプレビューを作成できませんでした。変更は適用されていません。{0}") },
            { "TriggerScriptFieldEditorUpdated", Texts("The generated code was inserted into the open Trigger field editor. Save that popup, then save the Trigger editor to keep it.",
                "Code đã được chèn vào editor trường Trigger đang mở. Hãy lưu popup đó, sau đó lưu Trigger editor để giữ thay đổi.",
                "生成したコードを開いている Trigger フィールドエディターに挿入しました。このポップアップを保存してから Trigger エディターを保存してください。") },
            { "UnableApplyTriggerScriptField", Texts("Unable to update the open Trigger field editor. No success was recorded. {0}",
                "Không thể cập nhật editor trường Trigger đang mở. Hệ thống không ghi nhận thành công. {0}",
                "開いている Trigger フィールドエディターを更新できませんでした。成功として記録されていません。{0}") },
            { "TriggerScriptFieldChangesCancelled", Texts("The Trigger field code changes were not applied.",
                "Các thay đổi code của trường Trigger chưa được áp dụng.",
                "Trigger フィールドのコード変更は適用されませんでした。") },
            { "UnablePrepareTriggerPreview", Texts("Unable to prepare a valid Trigger preview. No changes were applied. {0}",
                "Không thể tạo bản xem trước Trigger hợp lệ. Không có thay đổi nào được áp dụng. {0}",
                "有効な Trigger プレビューを作成できません。変更は適用されませんでした。{0}") },
            { "TriggerEditorUpdated", Texts("The generated Trigger was inserted into the open Add Trigger editor. Select Save in that dialog to add it.",
                "Trigger đã được chèn vào editor Add Trigger đang mở. Hãy chọn Save trên dialog đó để thêm Trigger.",
                "生成した Trigger を開いている Add Trigger エディターに挿入しました。追加するには、そのダイアログで Save を選択してください。") },
            { "ExistingTriggerEditorUpdated", Texts("The repaired code was inserted into the open Trigger editor. Select Save in that dialog to keep it.",
                "Code đã sửa được chèn vào Trigger editor đang mở. Hãy chọn Save trong dialog đó để lưu thay đổi.",
                "修正したコードを開いている Trigger エディターに挿入しました。保持するには、そのダイアログで Save を選択してください。") },
            { "TriggerCreated", Texts("A Trigger was added to Query '{0}'. It was not run or tested.",
                "Một Trigger đã được thêm vào Query '{0}'. Trigger chưa được chạy hoặc test.",
                "Query '{0}' に Trigger を追加しました。実行もテストもしていません。") },
            { "TriggerUpdated", Texts("A Trigger in Query '{0}' was updated. It was not run or tested.",
                "Một Trigger trong Query '{0}' đã được cập nhật. Trigger chưa được chạy hoặc test.",
                "Query '{0}' の Trigger を更新しました。実行もテストもしていません。") },
            { "UnableApplyTrigger", Texts("Unable to apply the Create Trigger draft. No success was recorded. {0}",
                "Không thể áp dụng bản nháp Create Trigger. Hệ thống không ghi nhận thành công. {0}",
                "Create Trigger のドラフトを適用できません。成功として記録されていません。{0}") },
            { "CreateTriggerChangesCancelled", Texts("Create Trigger changes were not applied. The draft remains available in this chat.",
                "Các thay đổi Create Trigger chưa được áp dụng. Bản nháp vẫn được giữ trong cuộc chat này.",
                "Create Trigger の変更は適用されませんでした。ドラフトはこのチャットに保持されています。") },
            { "UnableIdentifyLogQuery", Texts("Unable to identify the Query whose log should be read. Open or focus a dialog owned by that Query, or specify its exact name.",
                "Không thể xác định Query cần đọc log. Hãy mở hoặc focus vào dialog thuộc Query đó, hoặc chỉ rõ tên Query.",
                "ログを読む対象の Query を特定できません。その Query に属するダイアログを開くかフォーカスするか、正確な名前を指定してください。") },
            { "NoErrorLog", Texts("The resolved Query currently has no error log. Analysis will continue with the available configuration and documentation.",
                "Query đã xác định hiện không có error log. Việc phân tích sẽ tiếp tục với cấu hình và tài liệu hiện có.",
                "特定された Query には現在エラーログがありません。利用可能な設定とドキュメントを使用して分析を続行します。") },
            { "PasteLog", Texts("Paste the log into the chat input. If it is too short, the assistant will locate it in the resolved Query log and read only a bounded surrounding section.",
                "Hãy dán log vào ô chat. Nếu log quá ngắn, trợ lý sẽ tìm đoạn đó trong log của Query đã xác định và chỉ đọc một vùng giới hạn xung quanh.",
                "ログをチャット入力欄に貼り付けてください。短すぎる場合、特定された Query のログ内で該当箇所を探し、その周辺の限定された範囲のみを読み取ります。") },
            { "KnowledgeUnavailable", Texts("The CrossSync knowledge base (AI\\Knowledge) is not on this machine, so answers about the application itself may be wrong. It is downloaded at startup from files.vendor.example; check this machine's access to that address.",
                "Kho tri thức CrossSync (AI\\Knowledge) chưa có trên máy này, nên câu trả lời về chính ứng dụng có thể sai. Kho này được tải lúc khởi động từ files.vendor.example; hãy kiểm tra máy có truy cập được địa chỉ đó không.",
                "CrossSync のナレッジベース (AI\\Knowledge) がこのマシンにないため、アプリケーション自体に関する回答が誤っている可能性があります。起動時に files.vendor.example から取得されます。このマシンから当該アドレスにアクセスできるか確認してください。") },
            { "ConverterChoiceNotOffered", Texts("That is not one of the converters offered: {0}. Name one of them, or describe the change you want and which destination field it applies to.",
                "Đó không phải converter nào trong danh sách đã đưa ra: {0}. Hãy chọn một trong số đó, hoặc mô tả thay đổi bạn muốn kèm destination field áp dụng.",
                "提示したコンバーターに含まれていません: {0}。いずれかを指定するか、変更内容と対象の destination field を説明してください。") },
            { "AiDisabled", Texts("AI Assistant is disabled. Enable it in General Setting > AI Assistant.",
                "AI Assistant đang bị tắt. Hãy bật tại General Setting > AI Assistant.",
                "AI Assistant は無効です。General Setting > AI Assistant で有効にしてください。") },
            { "UnableRoute", Texts("Unable to route the request: {0}", "Không thể phân loại yêu cầu: {0}", "リクエストをルーティングできません: {0}") },
            { "UnableCallModel", Texts("Unable to call an AI model: {0}", "Không thể gọi AI model: {0}", "AI モデルを呼び出せません: {0}") },
            { "UnableProcess", Texts("Unable to process the request: {0}", "Không thể xử lý yêu cầu: {0}", "リクエストを処理できません: {0}") },
            { "CloudConsentTitle", Texts("AI Cloud Consent", "Xác nhận gửi dữ liệu lên AI Cloud", "AI クラウド送信の確認") },
            { "CloudLogIncluded", Texts("\n- Selected or pasted log excerpt (bounded and redacted)", "\n- Đoạn log đã chọn hoặc đã dán (được giới hạn và che dữ liệu nhạy cảm)", "\n- 選択または貼り付けられたログの抜粋（範囲制限・機密情報削除済み）") },
            { "CloudLogExcluded", Texts("\n- No log will be sent in this request", "\n- Không gửi log trong yêu cầu này", "\n- このリクエストではログを送信しません") },
            { "CloudConsentBody", Texts("This request will send data to cloud profile {0}:\n- The question and recent conversation\n- Filtered Query context/configuration and relevant current converter code\n- Relevant RAG documentation excerpts{1}\n\nAllow cloud data transfer for the current Chatbot session? Permission to read a local log does not grant cloud consent.",
                "Yêu cầu này sẽ gửi dữ liệu tới cloud profile {0}:\n- Câu hỏi và nội dung chat gần đây\n- Ngữ cảnh/cấu hình Query đã lọc và code converter hiện tại có liên quan\n- Các đoạn tài liệu RAG liên quan{1}\n\nCho phép gửi dữ liệu lên cloud trong session Chatbot hiện tại? Quyền đọc log local không đồng nghĩa với quyền gửi dữ liệu lên cloud.",
                "このリクエストはクラウドプロファイル {0} に次のデータを送信します:\n- 質問と最近の会話\n- フィルター済みの Query コンテキスト／設定と関連する現在のコンバーターコード\n- 関連する RAG ドキュメントの抜粋{1}\n\n現在の Chatbot セッションでクラウドへのデータ送信を許可しますか？ローカルログの読み取り許可は、クラウド送信の許可を意味しません。") }
        };

        /// <summary>
        /// Packs the three translations into the array shape that every row of Values uses. The
        /// parameter order is the column order, so the English text must come first, Vietnamese
        /// second and Japanese third to agree with LanguageIndex.
        /// </summary>
        static string[] Texts(string english, string vietnamese, string japanese)
        {
            // Each call creates a new array. In the shown code, Texts is called only from the
            // Values initializer, once per entry, so every row has exactly three elements.
            return new[] { english, vietnamese, japanese };
        }

        /// <summary>
        /// The text for <paramref name="key"/> in <paramref name="language"/>, formatted
        /// with <paramref name="arguments"/> when any are given. An unknown
        /// key comes back as the key, so a typo shows up on screen rather than nowhere.
        /// English is the fallback.
        /// </summary>
        public static string Get(string key, string language, params object[] arguments)
        {
            // TryGetValue uses the dictionary's ordinal comparer, so only an exact, case-sensitive
            // key matches. A null key makes it throw ArgumentNullException instead of reaching the
            // fallback below.
            string[] row;
            // An unknown key comes back as the key itself, without formatting, even if arguments
            // were passed. For example, Get("NoSuchKey", "ja", 5) returns "NoSuchKey", and the
            // language is never examined.
            if (!Values.TryGetValue(key, out row))
                return key;

            // LanguageIndex only ever returns 0, 1 or 2, and every row has three elements, so this
            // index stays in range. Example: "vi-VN" becomes "vi-vn", which gives index 1, the
            // Vietnamese column. CloudLogIncluded and CloudLogExcluded start with a newline and a
            // dash, matching the bullet list in CloudConsentBody, whose {1} follows the last item.
            // Fetched with no arguments, they come back unformatted and can be passed whole as
            // that second argument.
            string text = row[LanguageIndex(language)];
            // Formatting is skipped when there are no arguments, so text is returned exactly as
            // stored; Get("Stopped", "en") gives "[Stopped]". Passing one literal null makes
            // arguments a null array, which is treated the same way. With arguments,
            // Get("QueryCreated", "en-US", "Orders") gives "Query 'Orders' was created. It was not
            // run or tested." CurrentCulture only affects how numbers or dates inside the
            // arguments are rendered, not which column is used. If a placeholder index is at or
            // beyond the argument count, string.Format throws FormatException; extra arguments are
            // ignored.
            return arguments == null || arguments.Length == 0
                ? text
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, text, arguments);
        }

        /// <summary>
        /// The language a value names, as a bare two-letter code: "en", "vi" or "ja".
        /// </summary>
        public static string NormalizeNotificationLanguage(string language)
        {
            // Because this reuses LanguageIndex, the code returned here names the same column Get
            // would pick for the same input. "Japanese" and "jp" give "ja", "vi-VN" gives "vi",
            // and null, empty or "fr-FR" give "en".
            switch (LanguageIndex(language))
            {
                // Index 2 is the Japanese column.
                case 2: return "ja";
                // Index 1 is the Vietnamese column.
                case 1: return "vi";
                // Index 0 lands here. LanguageIndex returns nothing other than 0, 1 or 2, so this
                // default is the English case and never hides another language.
                default: return "en";
            }
        }

        /// <summary>
        /// The language a value names, as an index into the string arrays above.
        /// Anything that is not Vietnamese or Japanese is English.
        /// </summary>
        static int LanguageIndex(string language)
        {
            // Null becomes an empty string, then surrounding spaces are trimmed and the text is
            // lower-cased, so " JA-JP " and "ja-jp" are handled the same way. ToLowerInvariant
            // keeps the result the same whatever the machine's culture is. An empty value matches
            // none of the tests below and ends as English.
            string value = (language ?? "").Trim().ToLowerInvariant();

            // Vietnamese is tested before Japanese, so a value that contains both "vietnam" and
            // "japanese" counts as Vietnamese. The prefix test needs a hyphen: "vi-vn" matches,
            // but "vi_vn" does not and falls through to English. The substring test accepts free
            // text such as "Vietnamese", which lower-cases to "vietnamese" and contains "vietnam".
            if (value == "vi" || value.StartsWith("vi-") || value.Contains("vietnam"))
                return 1;

            // This accepts "ja", the country-style "jp", any tag starting with "ja-", English text
            // containing "japanese", and values written with the Japanese characters for Japan,
            // such as the language's own name. "jp-jp" and "ja_jp" match none of these tests and
            // return English.
            if (value == "ja" || value == "jp" || value.StartsWith("ja-") || value.Contains("japanese") || value.Contains("日本"))
                return 2;

            // Anything else, including empty input and any other language such as "fr" or "de-DE",
            // maps to index 0. That makes English the column every unrecognised value reads, and
            // the code NormalizeNotificationLanguage returns for it.
            return 0;
        }
    }
}
