/*
 * Enumerations for the protocol filter layer: filter types and categories, the kinds of object
 * each filter produces, stream indexes inside those objects, driver setup status, the answers to a
 * data-part check, and root certificate import options. Filter types and object types are grouped
 * in blocks of one hundred, so the block an object type falls in identifies its filter type.
 */
using System;
using System.ComponentModel;

#pragma warning disable 1591

namespace ZentaVik.FilterApi.Api
{
    public enum PF_FilterCategory
    {
        FC_PROTOCOL_FILTER,
        FC_PREPROCESSOR,
    }

    public enum PF_FilterType
    {
        FT_NONE = 0,

        /// <summary>
        /// Filter types are spaced by PF_Step.FT_STEP (100). For example, FT_HTTP is 2 * 100, and
        /// OT_HTTP_RESPONSE, 201, falls in the same block.
        /// </summary>
        FT_SSL = 100,
        FT_HTTP = 200,
        FT_POP3 = 300,
        FT_SMTP = 400,
        FT_PROXY = 500,
        FT_RAW = 600,
        FT_FTP = 700,
        FT_FTP_DATA = 800,
        FT_NNTP = 900,
        FT_ICQ = 1000,
        FT_XMPP = 1100,
    }

    public enum PF_Step
    {
        FT_STEP = 100,
    }

    public enum PF_ObjectType
    {
        OT_NULL = 0,

        OT_TCP_DISCONNECT_LOCAL = 1,
        OT_TCP_DISCONNECT_REMOTE = 2,

        OT_SSL_HANDSHAKE_OUTGOING = 101,
        OT_SSL_HANDSHAKE_INCOMING = 102,
        OT_SSL_INVALID_SERVER_CERTIFICATE = 103,
        OT_SSL_SERVER_CERTIFICATE = 104,
        OT_SSL_EXCEPTION = 105,
        OT_SSL_CLIENT_CERT_REQUEST = 106,

        OT_HTTP_REQUEST = 200,
        OT_HTTP_RESPONSE = 201,
        OT_HTTP_SKIPPED_REQUEST_COMPLETE = 202,
        OT_HTTP_SKIPPED_RESPONSE_COMPLETE = 203,

        OT_POP3_MAIL_INCOMING = 300,

        OT_SMTP_MAIL_OUTGOING = 400,

        OT_HTTPS_PROXY_REQUEST = 500,
        OT_SOCKS4_REQUEST = 501,
        OT_SOCKS5_AUTH_REQUEST = 502,
        OT_SOCKS5_AUTH_UNPW_NEGOTIATE = 503,
        OT_SOCKS5_REQUEST = 504,

        OT_RAW_OUTGOING = 600,
        OT_RAW_INCOMING = 601,

        OT_FTP_COMMAND = 700,
        OT_FTP_RESPONSE = 701,
        /// <summary>
        /// FTP data objects sit in the 800 block of FT_FTP_DATA, not in the 700 block of FT_FTP.
        /// </summary>
        OT_FTP_DATA_OUTGOING = 800,
        OT_FTP_DATA_INCOMING = 801,
        OT_FTP_DATA_PART_OUTGOING = 802,
        OT_FTP_DATA_PART_INCOMING = 803,

        OT_NNTP_ARTICLE = 900,
        OT_NNTP_POST = 901,

        OT_ICQ_LOGIN = 1000,
        OT_ICQ_REQUEST = 1001,
        OT_ICQ_RESPONSE = 1002,
        OT_ICQ_CHAT_MESSAGE_OUTGOING = 1003,
        OT_ICQ_CHAT_MESSAGE_INCOMING = 1004,

        OT_XMPP_REQUEST = 1100,
        OT_XMPP_RESPONSE = 1101,
    }

    public enum PF_OpTarget
    {
        OT_FIRST = 0,
        OT_PREV = 1,
        OT_NEXT = 2,
        OT_LAST = 3,
    }

    public enum PF_HttpStream
    {
        HS_STATUS = 0,
        HS_HEADER = 1,
        HS_CONTENT = 2,
    }

    public enum PF_SSL_ServerCertStream
    {
        SSL_SCS_CERTIFICATE = 0,
        SSL_SCS_SUBJECT = 1,
        SSL_SCS_ISSUER = 2
    }

    public enum PF_ICQStream
    {
        ICQS_RAW = 0,
        ICQS_USER_UIN = 1,
        ICQS_CONTACT_UIN = 2,
        ICQS_TEXT_FORMAT = 3,
        ICQS_TEXT = 4,

        /// <summary>
        /// ICQS_MAX takes the next implicit value, 5, which equals the number of streams listed
        /// before it.
        /// </summary>
        ICQS_MAX,
    }

    public enum PF_ICQTextFormat
    {
        ICQTF_ANSI = 0,
        ICQTF_UTF8 = 1,
        ICQTF_UNICODE = 2,
        ICQTF_FILE_TRANSFER = 3,
    }

    /// <summary>
    /// Values combine bitwise: AllSuccess is 3 and AllFailed is 12, and a mixed outcome such as
    /// InstallSuccess | RegisterFailed is 9. NotSupportedOs, 16, is a separate bit. The Description
    /// attributes give each value a text label.
    /// </summary>
    [Flags]
    public enum FilterDriverStatus
    {
        [Description("NOT_SET")]
        NotSet = 0,
        [Description("Installed_SUCCESS")]
        InstallSuccess = 1,
        [Description("Registered_SUCCESS")]
        RegisterSuccess = 2,
        [Description("ALL_SUCCESS")]
        AllSuccess = 1 | 2,
        [Description("Installed_FAIL")]
        InstallFailed = 4,
        [Description("Registered_FAIL")]
        RegisterFailed = 8,
        [Description("ALL_FAIL")]
        AllFailed = 4 | 8,
        [Description("Not_Supported_OS")]
        NotSupportedOs = 16
    } ;

    /// <summary>
    /// No values are assigned, so DPCR_MORE_DATA_REQUIRED is 0 and the default value of this type,
    /// and DPCR_FILTER is 1.
    /// </summary>
    public enum PF_DATA_PART_CHECK_RESULT
    {
        DPCR_MORE_DATA_REQUIRED,
        DPCR_FILTER,
        DPCR_FILTER_READ_ONLY,
        DPCR_BYPASS,
        DPCR_BLOCK,
        DPCR_UPDATE_AND_BYPASS,
        DPCR_UPDATE_AND_FILTER_READ_ONLY,
    }

    public enum PF_RootSSLImportFlag
    {
        RSIF_DONT_IMPORT,

        RSIF_IMPORT_TO_MOZILLA_AND_OPERA = 1,
        RSIF_IMPORT_TO_PIDGIN = 2,
        /// <summary>
        /// RSIF_IMPORT_EVERYWHERE equals RSIF_IMPORT_TO_MOZILLA_AND_OPERA | RSIF_IMPORT_TO_PIDGIN.
        /// RSIF_GENERATE_ROOT_PRIVATE_KEY, 4, is a separate bit, even though the enum has no Flags
        /// attribute.
        /// </summary>
        RSIF_IMPORT_EVERYWHERE = 3,

        RSIF_GENERATE_ROOT_PRIVATE_KEY = 4,
    }
}
