namespace ZentaVik.FilterApi.AppFilterInterface
{
   using ZentaVik.FilterApi.AppFilter;

   using System.Collections.Concurrent;

   /// <summary>
   /// The application filter event delegate.
   /// </summary>
   /// <param name="sender">
   /// The sender.
   /// </param>
   /// <param name="args">
   /// The arguments.
   /// </param>
   public delegate void AppFilterEventDelegate(object sender, AppFilterEventArg args);

   /// <summary>
   /// The ZentaVikAppFilter interface.
   /// </summary>
   public interface IZentaVikAppFilter
   {
      /// <summary>
      /// Starts the Application Filter.
      /// </summary>
      void Start();

      /// <summary>
      /// Stops the Application Filter.
      /// </summary>
      /// <param name="isClosed">
      /// If set to <c>true</c> do not reset module if closed.
      /// </param>
      void Stop(bool isClosed = false);

      /// <summary>
      /// Set rules for callbacks.
      /// </summary>
      /// <param name="appConfig">
      /// The config object.
      /// </param>
      void SetRules(AppConfigObject appConfig);

      /// <summary>
      /// Allows a process by ID and executable file.
      /// </summary>
      /// <param name="pId">
      /// The Process ID.
      /// </param>
      /// <param name="processName">
      /// The name of the executable file.
      /// </param>
      /// <param name="action">
      /// The action type.
      /// </param>
      void SetProcessAction(uint pId, string processName, Api.ActionType action);

      /// <summary>
      /// Clear the rules.
      /// </summary>
      void ClearRules();

      /// <summary>
      /// Event handler for filter events
      /// </summary>
      event AppFilterEventDelegate AppFilterEvent;
   }
}
