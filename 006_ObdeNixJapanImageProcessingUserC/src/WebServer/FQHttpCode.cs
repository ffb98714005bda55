/*
 * Declares the option sets used by the web server code: text encodings, request content types, and
 * result codes, where RS_OK is 0 and the codes after it take 1 to 4 in order.
 */
namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{

    public enum HTTP_CONTENT_ENCODING
    {
        UTF8,
        ASCII,
        SHIFT_JIS
    }

    public enum HTTP_CONTENT_TYPE
    {
        JSON,
        FORM_DATA,
        FORM_URLENCODED,
        FILE_FORM_DATA
    }

    /// <summary>
    /// 結果種別
    /// </summary>
    public enum RESULT_ENUM
    {
        /// <summary>正常終了</summary>
        RS_OK = 0,
        /// <summary>異常終了</summary>
        RS_FAIL,
        /// <summary>ログイン失敗</summary>
        RS_FAILED_NOT_LOGIN,
        /// <summary>例外エラー</summary>
        RS_EXCEPTION,
        /// <summary>タイムアウト</summary>
        RS_TIMEOUT
    }
}
