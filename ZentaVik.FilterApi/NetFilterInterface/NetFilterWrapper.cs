namespace ZentaVik.FilterApi.NetFilterInterface
{
   using ZentaVik.FilterApi.NetFilter;

   using System;

   /// <summary>
   /// The network filter event delegate.
   /// </summary>
   /// <param name="sender">
   /// The sender.
   /// </param>
   /// <param name="args">
   /// The arguments.
   /// </param>
   public delegate void NetFilterEventDelegate(object sender, UrlFilterEventArg args);

   /// <summary>
   /// The URL Filter interface.
   /// </summary>
   public interface IZentaVikNetFilter
   {
      /// <summary>
      /// Starts the Network Filter.
      /// </summary>
      void Start();

      /// <summary>
      /// Stops the Network Filter.
      /// </summary>
      /// <param name="isClosed">
      /// If set to <c>true</c> do not reset plugin if closed.
      /// </param>
      void Stop(bool isClosed = false);

      /// <summary>
      /// Sets the URL filter config.
      /// </summary>
      /// <param name="config">
      /// The configuration object.
      /// </param>
      void SetRules(UrlConfigObject config);

      /// <summary>
      /// Sets new redirect URIs for "Ask Uri" and "Unauthorized Uri".
      /// </summary>
      /// <param name="redirectAskUri">
      /// The redirect Ask URI.
      /// </param>
      /// <param name="redirectBlockUri">
      /// The redirect unauthorized URI.
      /// </param>
      void SetRedirectUri(Uri redirectAskUri, Uri redirectBlockUri);

      /// <summary>
      /// Adds a URL rule.
      /// </summary>
      /// <param name="rule">
      /// The rule.
      /// </param>
      void AddRule(UrlRule rule);

      /// <summary>
      /// Allows the URL call.
      /// </summary>
      /// <param name="endpointId">
      /// The URLs endpoint id.
      /// </param>
      /// <param name="originHost">
      /// Gets the origin host.
      /// </param>
      /// <param name="isOnce">
      /// Indicates, whether the rule should be permanent or one time-only.
      /// </param>
      void Allow(ulong endpointId, string originHost, bool isOnce = false);

      /// <summary>
      /// Allows the URL call.
      /// </summary>
      /// <param name="originHost">
      /// Gets the origin host.
      /// </param>
      /// <param name="isOnce">
      /// Indicates, whether the rule should be permanent oder one time only.
      /// </param>
      void Allow(string originHost, bool isOnce = false);

      /// <summary>
      /// Blocks the URL call.
      /// </summary>
      /// <param name="endpointId">
      /// The endpoint id.
      /// </param>
      /// <param name="originHost">
      /// The origin host of the request to which the endpoint is belonging.
      /// </param>
      /// <param name="isOnce">
      /// Indicates, whether the rule should be permanent oder one time only.
      /// </param>
      void Block(ulong endpointId, string originHost, bool isOnce = false);

      /// <summary>
      /// Clears the url selector rules.
      /// </summary>
      void ClearRules();

      /// <summary>
      /// OnFilter event handler. This Event is called whenever a rule matches.
      /// </summary>
      event NetFilterEventDelegate NetFilterEvent;

      /// <summary>
      /// OnUpdateFilter event handler. This Event is called whenever the current filter is updated.
      /// </summary>
      event NetFilterEventDelegate OnUpdateNetFilterEvent;
   }
}
