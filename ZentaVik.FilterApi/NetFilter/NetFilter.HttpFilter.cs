/*
 * Sends outbound TCP connections through the protocol filter, checks HTTP requests and responses
 * against the allow, block and ask rule lists, and answers a matched request or response with a
 * 302 redirect to the block or warning page. tcpConnected attaches the proxy and HTTP filters and
 * records the connection info. dataPartAvailable decides early on each partial object, and
 * dataAvailable handles complete ones. Both call FilterHttpRequest or FilterHttpResponse, which
 * build the URL with GetHttpUrl, match it through IsUrlInRules, post the redirect with
 * PostBlockHttpResponse and cache the event argument in the shared UrlFilterEventArgs list, where
 * Allow and Block later find it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZentaVik.FilterApi.Api;
using ZentaVik.FilterApi.Helpers;
using ZentaVik.FilterApi.NetFilterInterface;

namespace ZentaVik.FilterApi.NetFilter
{
    public partial class NetFilter
    {
        #region Overrides of PFEventsDefault

        public override void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
            if (Closed) return;
            // Only outbound connections get filters; inbound ones are neither filtered nor
            // recorded.
            if (pConnInfo.direction == (byte)NF_DIRECTION.NF_D_OUT)
            {
                // The proxy filter is added before the HTTP filter, and both are appended at the
                // end of the chain. The HTTP filter also asks for TLS handshake requests to be
                // indicated.
                PFAPI.pf_addFilter(id,
                    PF_FilterType.FT_PROXY,
                    PF_FilterFlags.FF_DEFAULT,
                    PF_OpTarget.OT_LAST,
                    PF_FilterType.FT_NONE);

                PFAPI.pf_addFilter(id,
                    PF_FilterType.FT_HTTP,
                    PF_FilterFlags.FF_SSL_INDICATE_HANDSHAKE_REQUESTS,
                    PF_OpTarget.OT_LAST,
                    PF_FilterType.FT_NONE);

                // Event arguments read this entry by id to carry the connection details, and
                // tcpClosed removes it.
                CurrentConnInfo[id] = pConnInfo;
            }
        }

        public override void dataAvailable(ulong id, ref PFObject pObject)
        {
            if (Closed) return;
            var isFiltered = false;
            // The copy's read-only flag follows the source object, and only writable objects are
            // checked against the rules.
            var newPfObject = pObject.detach();
            newPfObject.setReadOnly(pObject.isReadOnly());
            if (!pObject.isReadOnly())
            {
                try
                {
                    switch (pObject.getType())
                    {
                        case PF_ObjectType.OT_HTTP_REQUEST:
                            isFiltered = FilterHttpRequest(id, newPfObject);
                            break;
                        case PF_ObjectType.OT_HTTP_RESPONSE:
                            isFiltered = FilterHttpResponse(id, newPfObject);
                            break;
                    }
                }
                catch (Exception) { /* ignored */}
            }

            // When a filter method matched, it has already posted a redirect for this id, so the
            // copy is not forwarded. Exceptions from filtering are swallowed, so such an object
            // passes unchanged. The copy is freed in both cases.
            if (!isFiltered)
                PFAPI.pf_postObject(id, ref newPfObject);
            newPfObject.free();
        }

        /// <summary>
        /// Responses with fewer than 5 body bytes wait for more data, and a matched rule blocks. An
        /// HTML response is fully filtered, so dataAvailable sees it, when the first block rule has
        /// a non-blank name. Everything else, including any exception, is filtered read-only.
        /// </summary>
        public override PF_DATA_PART_CHECK_RESULT dataPartAvailable(ulong id, ref PFObject pObject)
        {
            try
            {
                if (pObject.getType() == PF_ObjectType.OT_HTTP_RESPONSE)
                {
                    if (pObject.getStream((uint)PF_ObjectPartition.OP_HTTP_DATA).size() < 5u)
                    {
                        return PF_DATA_PART_CHECK_RESULT.DPCR_MORE_DATA_REQUIRED;
                    }
                    if (FilterHttpResponse(id, pObject))
                    {
                        return PF_DATA_PART_CHECK_RESULT.DPCR_BLOCK;
                    }
                    // A response without a Content-Type header cannot be recognised as HTML, so it
                    // stays read-only.
                    var contentType = PFAPI.pf_readHeader(pObject.getStream((uint)PF_ObjectPartition.OP_HTTP_HEADER))["Content-Type"];
                    if (contentType == null)
                    {
                        return PF_DATA_PART_CHECK_RESULT.DPCR_FILTER_READ_ONLY;
                    }
                    if (contentType.Contains("text/html") && BlockUrls?.Count > 0 && !string.IsNullOrWhiteSpace(BlockUrls[0].UrlName))
                    {
                        return PF_DATA_PART_CHECK_RESULT.DPCR_FILTER;
                    }
                }
                else if (pObject.getType() == PF_ObjectType.OT_HTTP_REQUEST)
                {
                    if (FilterHttpRequest(id, pObject))
                    {
                        return PF_DATA_PART_CHECK_RESULT.DPCR_BLOCK;
                    }
                }
            }
            catch (Exception) { /* ignored */ }

            return PF_DATA_PART_CHECK_RESULT.DPCR_FILTER_READ_ONLY;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// An empty URL (no usable request line) is never filtered. Allow rules are checked before
        /// block rules and then ask rules, so a URL on both the allow and block lists passes. A
        /// block or ask match posts a redirect, caches the argument and returns true so the caller
        /// drops the request.
        /// </summary>
        private bool FilterHttpRequest(ulong id, PFObject pObject)
        {
            var isFiltered = false;
            var url = GetHttpUrl(pObject).ToLower();
            if (string.IsNullOrWhiteSpace(url)) return false;
            var arg = new UrlFilterEventArg
            {
                EndpointId = id, 
                TcpConnInfo = CurrentConnInfo.TryGetValue(id, out var connInfo) ? connInfo : default, 
                PfObject = pObject, Host = GetHttpUrl(pObject).ToLower(), 
                IsHandled = false, 
                IsFired = false
            };
            UrlRule rule;
            // An allow match returns before the argument is cached or any event is raised.
            if (IsUrlInRules(url, AllowUrls, out rule))
            {
                arg.RedirectTo = arg.Host;
                arg.ActionType = ActionType.Allow;
                return false;
            }
            if (IsUrlInRules(url, BlockUrls, out rule))
            {
                arg.RedirectTo = RedirectBlockUri.ToString();
                arg.ActionType = ActionType.Block;
                PostBlockHttpResponse(id, url.ToUri(), arg);
                UrlFilterEventArgs.Add(arg);
                isFiltered = true;
            }
            else if (IsUrlInRules(url, AskUrls, out rule))
            {
                // warning location
                arg.RedirectTo = RedirectAskUri.ToString();
                arg.ActionType = ActionType.Ask;
                PostBlockHttpResponse(id, url.ToUri(), arg);
                UrlFilterEventArgs.Add(arg);
                isFiltered = true;
            }
            return isFiltered;
        }

        /// <summary>
        /// A plain substring match against any allow rule lets the response through. Otherwise the
        /// first rule in ask, block, allow order decides the redirect page. That rule's own name,
        /// not the response URL, becomes the redirect's Origin.
        /// </summary>
        private bool FilterHttpResponse(ulong id, PFObject pObject)
        {
            var url = GetHttpUrl(pObject).ToLower();
            // if request header url contains in allow list
            if (AllowUrls?.Count > 0 && AllowUrls.Any(item => url.Contains(item.UrlName))) return false;
            var rule = FindUrlInRules(url);
            if (rule == null) return false;
            var arg = new UrlFilterEventArg
            {
                EndpointId = id, 
                TcpConnInfo = CurrentConnInfo.TryGetValue(id, out var connInfo) ? connInfo : default, 
                PfObject = pObject, 
                Host = url, 
                ActionType = rule.ActionType, 
                RedirectTo = rule.ActionType == ActionType.Block ? RedirectBlockUri.ToString() : RedirectAskUri.ToString(), 
                IsHandled = false, 
                IsFired = false
            };
            var uriOrigin = rule.UrlName.ToUri();
            UrlFilterEventArgs.Add(arg);
            PostBlockHttpResponse(id, uriOrigin, arg);
            return true;
        }

        /// <summary>
        /// Posts a replacement 302 on connection id with a Location header pointing to the block or
        /// warning page, Origin set to the matched URI, Connection: close, and the status text as
        /// the body. The object is freed after posting, and then the event is raised. A null uri or
        /// arg posts nothing.
        /// </summary>
        private void PostBlockHttpResponse(ulong id, Uri uri, UrlFilterEventArg arg)
        {
            if (uri == null || arg == null) return;
            var redirectTo = arg.ActionType == ActionType.Block ? RedirectBlockUri.ToString() : RedirectAskUri.ToString();
            // Only ask-mode redirects to the local web server carry the blocked URL as a query
            // parameter.
            if (UseWebServer && arg.ActionType == ActionType.Ask)
            {
                redirectTo = AddRequestParameter(redirectTo, uri);
            }
            var responseObject = PFObject.create(PF_ObjectType.OT_HTTP_RESPONSE, (uint)PF_ObjectPartition.OP_MAX);
            SaveString(responseObject.getStream((uint)PF_ObjectPartition.OP_HTTP_STATUS_LINE), "HTTP/1.1 302 Found", true);
            var originHost = uri.OriginalString;
            var httpHeader = new PFHeader { { "Content-Type", "text/html" }, { "Location", redirectTo }, { "Origin", originHost }, { "Connection", "close" } };
            PFAPI.pf_writeHeader(responseObject.getStream((uint)PF_ObjectPartition.OP_HTTP_HEADER), httpHeader);
            SaveString(responseObject.getStream((uint)PF_ObjectPartition.OP_HTTP_DATA), "HTTP/1.1 302 Found", true);
            PFAPI.pf_postObject(id, ref responseObject);
            responseObject.free();
            FireFilterEvent(arg);
        }

        private string AddRequestParameter(string redirectTo, Uri uri)
        {
            var originUrl = uri.OriginalString;
            var lstIndexOf = originUrl.LastIndexOf('/');
            var mainUrl = Uri.EscapeDataString(lstIndexOf > -1 ? originUrl.Substring(0, lstIndexOf) : originUrl);
            return !redirectTo.Contains("?url=") ? $"{redirectTo}?url={mainUrl}" : $"{redirectTo}{mainUrl}";
        }

        /// <summary>
        /// The single NF rule added at Start. Only the TCP protocol and the initial-indication flag
        /// are set.
        /// </summary>
        private void SetBaseRules()
        {
            var rule = new NF_RULE{ protocol = (byte)NF_Protocol.TCP, filteringFlag = (uint)NF_FilteringFlag.NF_INITIAL_INDICATION };
            NFAPI.nf_addRule(rule, 0);
        }

        private string GetHttpUrl(PFObject pObject)
        {
            var url = string.Empty;
            if (pObject.getType() != PF_ObjectType.OT_HTTP_REQUEST && pObject.getType() != PF_ObjectType.OT_HTTP_RESPONSE)
                return "";
            try
            {
                var pfHeader = PFAPI.pf_readHeader(pObject.getStream((uint)PF_ObjectPartition.OP_HTTP_HEADER));
                string host;
                string originUrl;
                if (pObject.getType() == PF_ObjectType.OT_HTTP_REQUEST)
                {
                    host = pfHeader["Host"];
                    originUrl = LoadString(pObject.getStream((uint)PF_ObjectPartition.OP_HTTP_REQUEST), true);
                }
                else
                {
                    host = pfHeader[CustomHTTPHeaders.HTTP_EXHDR_RESPONSE_HOST];
                    originUrl = pfHeader[CustomHTTPHeaders.HTTP_EXHDR_RESPONSE_REQUEST];
                }
                var urlStartPos = originUrl.IndexOf(' ');
                if (urlStartPos != -1)
                {
                    urlStartPos++;
                    var urlEndPos = originUrl.IndexOf(' ', urlStartPos);
                    if (urlEndPos != -1)
                    {
                        var path = originUrl.Substring(urlStartPos, urlEndPos - urlStartPos);
                        if (path.StartsWith("http://"))
                        {
                            url = path;
                        }
                        else
                        {
                            url = "http://" + host + path;
                        }
                    }
                }
            }
            catch (Exception)
            {
                url = string.Empty;
            }
            return url;
        }

        /// <summary>
        /// Each byte becomes the char with the same code, so only single-byte text survives
        /// unchanged. The buffer has one spare byte, and only bytesRead chars are used. A null or
        /// empty stream gives an empty string.
        /// </summary>
        private unsafe string LoadString(PFStream pStream, bool seekToBegin)
        {
            if (pStream == null || pStream.size() == 0UL) return "";
            var chBuffer = new byte[pStream.size() + 1UL];
            var bytesRead = 0U;
            if (seekToBegin)
            {
                pStream.seek(0, (uint)PF_StreamSeekOrigin.SEEK_BEGIN);
            }
            fixed (byte* bufferPtr = chBuffer)
            {
                bytesRead = pStream.read(new IntPtr(bufferPtr), (uint)pStream.size());
                var chArray = new char[bytesRead];
                for (var index = 0; index < bytesRead; ++index)
                    chArray[index] = (char)chBuffer[index];
                return new string(chArray);
            }
        }

        /// <summary>
        /// Each char is written as its low 8 bits. The method returns false for a null stream, or
        /// as soon as a write takes less than one byte, in which case earlier bytes stay written.
        /// </summary>
        private unsafe bool SaveString(PFStream pStream, string s, bool clearStream)
        {
            if (pStream == null) return false;
            if (clearStream)
            {
                pStream.reset();
            }
            foreach (var ch in s)
            {
                var charByte = (byte)ch;
                if (pStream.write(new IntPtr(&charByte), 1U) < 1U) return false;
            }
            return true;
        }

        /// <summary>
        /// IsFired makes each argument raise NetFilterEvent at most once.
        /// </summary>
        private void FireFilterEvent(UrlFilterEventArg arg)
        {
            if (arg.IsFired) return;
            arg.IsFired = true;
            NetFilterEvent(this, arg);
        }

        private bool IsUrlInRules(string url, List<UrlRule> rules, out UrlRule rule)
        {
            var isFound = false;
            rule = null;
            if (rules.Count == 0) return false;
            lock (_nonStaticLockObject)
            {
                foreach (var item in rules)
                {
                    if (url.Length > item.UrlName.Length)
                    {
                        if (url.Contains(item.UrlName))
                        {
                            isFound = true;
                            rule = item;
                        }
                    }
                    else if (item.UrlName.Equals(url))
                    {
                        isFound = true;
                        rule = item;
                    }
                    if (isFound) 
                        break;
                }
            }
            return isFound;
        }
        #endregion
    }
}
