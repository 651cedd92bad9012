using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.SessionState;
using Newtonsoft.Json.Linq;
using System.Reflection;
using ZalbeLio.Components.MCWebBrowser;
using ZalbeLio.Helpers;
using System.Web;

namespace ZalbeLio.Components.JsonExecutor
{
    public class JsonExecuter
    {
        public JsonExecuter()
        {
        }
    }

    internal class JsonCallFunction
    {
        public BrowserCallBackDelegate CallBackDelegate;
        public MethodInfo Function;
        public bool HasCallBackDelegate;
        public object[] Parameters;
    }

    public class JsonParser
    {
        public readonly JsonExecuter Executer;

        public JsonParser(JsonExecuter aExecuter)
        {
            Executer = aExecuter;
        }

        /// <summary>
        /// Takes a URL fragment with or without a leading '#', URL-decodes it and runs it as a JSON
        /// request. Null or empty does nothing.
        /// </summary>
        public void HandleFragment(string aFragment, McWebBrowser document)
        {
            if (!string.IsNullOrEmpty(aFragment))
            {
                if (aFragment.StartsWith("#"))
                {
                    aFragment = aFragment.Substring(1);
                }

                aFragment = HttpUtility.UrlDecode(aFragment);

                ParseAndExecuteJson(aFragment, document);
            }
        }

        public BrowserCallBackDelegate GetJsFunction(string callBackFunctionName, McWebBrowser documentScope)
        {
            // Calls the named page function, falling back to the request's own document when none
            // is given. A JObject result is passed as inline JSON through eval, any other value as
            // a plain argument. Failures are logged and yield null.
            return delegate (object resultObject, McWebBrowser aDocumentToCall)
            {
                if (aDocumentToCall == null)
                {
                    aDocumentToCall = documentScope;
                }
                try
                {
                    var objResult = resultObject as JObject;
                    if (objResult != null)
                    {
                        object[] evalParams =
                        {
                            string.Format("{0}({1})", callBackFunctionName,
                                objResult.ToString(Newtonsoft.Json.Formatting.None))
                        };
                        return aDocumentToCall.InvokeScript("eval", evalParams);
                    }
                    return aDocumentToCall.InvokeScript(callBackFunctionName, new[] {resultObject});
                }
                catch (Exception ex)
                {
                    HelperFunctions.DebugLine(ex.Message);
                    return null;
                }
            };
        }

        public void ParseAndExecuteJson(string aJsonString, McWebBrowser document)
        {
            // A request is {"func": name, "callback": name, "params": {name: value}}. Public
            // methods of the executer's runtime type are matched by name in any case.
            var request = JToken.Parse(aJsonString);
            if (request[@"func"] != null)
            {
                var executerMethods = Executer.GetType().GetMethods();

                var functionsToCall = new List<JsonCallFunction>();
                var functionInResult = false;

                BrowserCallBackDelegate jsCallBackDelegate = null;
                foreach (MethodInfo method in executerMethods)
                {
                    if (method.Name.Equals(request[@"func"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Built for the first method whose name matches and reused for its
                        // overloads.
                        if (jsCallBackDelegate == null)
                        {
                            if (request[@"callback"] != null && (!string.IsNullOrEmpty(request[@"callback"].ToString()) && document != null))
                                jsCallBackDelegate = GetJsFunction(request[@"callback"].ToString(), document);
                        }
                        var funcParameters = method.GetParameters();
                        var filteredParams = new List<object>();

                        var hasCallBackDelegate = false;
                        foreach (var parameterInfo in funcParameters)
                        {
                            // A parameter named callbackDelegate gets the callback delegate, which
                            // is null when the request names no callback or has no document.
                            if (parameterInfo.Name.Equals("callbackDelegate", StringComparison.InvariantCultureIgnoreCase))
                            {
                                hasCallBackDelegate = true;
                                filteredParams.Add(jsCallBackDelegate);
                            }
                            else
                            {
                                // "params" must be an object; any element that is not a property
                                // makes the cast throw.
                                foreach (JToken paramToken in request[@"params"] ?? new JObject())
                                {
                                    var paramProperty = (JProperty)paramToken;
                                    if (paramProperty.Name.Equals(parameterInfo.Name, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Every value is passed in its string form.
                                        filteredParams.Add(paramProperty.Value.ToString());
                                        break;
                                    }
                                }
                            }
                        }

                        // An overload qualifies only when every one of its parameters got a value.
                        if (funcParameters.Length == filteredParams.Count)
                        {
                            functionInResult = true;
                            functionsToCall.Add(new JsonCallFunction
                            {
                                CallBackDelegate = jsCallBackDelegate,
                                Function = method,
                                Parameters = filteredParams.ToArray(),
                                HasCallBackDelegate = hasCallBackDelegate
                            });
                        }
                    }
                }
                JsonCallFunction matchingFunc = null;
                // Of the qualifying overloads, the one with the most parameters wins; on a tie the
                // first one found stays.
                foreach (JsonCallFunction jsonCallFunction in functionsToCall)
                {
                    if (matchingFunc?.Parameters == null ||
                        (matchingFunc.Parameters.Length < (jsonCallFunction.Parameters?.Length ?? 0)))
                        matchingFunc = jsonCallFunction;
                }

                if (matchingFunc != null)
                {
                    try
                    {
                        var result = matchingFunc.Function.Invoke(Executer, matchingFunc.Parameters);
                        // Methods taking the callback deliver their own result; any other method's
                        // return value goes to the callback, if there is one.
                        if (!matchingFunc.HasCallBackDelegate)
                            matchingFunc.CallBackDelegate?.Invoke(result, null);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from methods whose name contains "DisconnectVpn" are not
                        // logged.
                        if (!matchingFunc.Function.Name.Contains("DisconnectVpn"))
                            HelperFunctions.LogException(ex, string.Format("Function called: {0}", matchingFunc.Function.Name), false);
                    }
                }

                // Logged when no method of that name could have all its parameters bound.
                if (executerMethods.Length == 0 || !functionInResult)
                {
                    HelperFunctions.DebugLine(string.Format("Could not find a Function called {0} WITH PARAMS {1}",
                        request[@"func"], request[@"params"]));
                }
            }
        }
    }
}
