/*
 * Declares named constants for language, HTTP content type and encoding, customer category,
 * detection filter, direction and operation result codes.
 */
namespace ObdeNix.Common.Base
{
    public enum LANGUAGE_ENUM
    {
        NONE,
        VIETNAMESE,
        JAPANESE,
        ENGLISH,
    }

    public enum HTTP_CONTENT_TYPE
    {
        JSON,
        FORM_DATA,
        FORM_URLENCODED
    }

    public enum CUSTOMER_TYPE_ENUM
    {
        /// <summary>
        /// Explicit values 0 to 6 keep each category's number fixed if members are reordered.
        /// </summary>
        VISITOR = 0,
        REGULAR = 1,
        VIP = 2,
        STAFF = 3,
        IMPORTANCE = 4,
        PROHIBIT = 5,
        BLACKLIST = 6
    }

    public enum DETECTED_RESULT_ENUM
    {
        ALL = 0,
        FOUND = 1,
        NOT_FOUND = 2
    }

    public enum HTTP_CONTENT_ENCODING
    {
        UTF8,
        ASCII,
        SHIFT_JIS
    }

    public enum DIRECTION_ENUM
    {
        ALL = 0,
        /// <summary>
        /// IN and OUT follow ALL implicitly, taking 1 and 2.
        /// </summary>
        IN, OUT
    }

    public enum RESULT_ENUM
    {
        RS_OK,
        RS_FAIL,
        RS_FAILED_NOT_LOGIN,
        RS_EXCEPTION,
        RS_TIMEOUT
    }
}
