using System;
using System.Security;

using ZentaVik.FilterApi.Api;

namespace ZentaVik.FilterApi.Api
{
    /// <summary>
    /// Names of extra HTTP headers for redirected requests and responses.
    /// </summary>
    public class CustomHTTPHeaders
    {
        /// <summary>This header is added when client's request is redirected to a non-standard HTTP server.</summary>
        public const String HTTP_EXHDR_RESPONSE_REQUEST = "X-EXHDR-REQUEST";
        /// <summary>This header is added when server's response is redirected to a non-standard client.</summary>
        public const String HTTP_EXHDR_RESPONSE_HOST = "X-EXHDR-REQUEST-HOST";
    }

    /// <summary>
    /// Names of header fields that carry file-transfer metadata.
    /// </summary>
    public class ICQFileTransferHeaders
    {
        /// <summary>Header associated with number of files being transfered.</summary>
        public const String ICQ_FILE_COUNT = "File-Count";
        /// <summary>Header associated with total number of bytes being transfered.</summary>
        public const String ICQ_TOTAL_BYTES = "Total-Bytes";
        /// <summary>Header associated with path of first file being transferd.</summary>
        public const String ICQ_FILE_NAME = "File-Name";
    }
}
