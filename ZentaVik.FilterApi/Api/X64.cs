namespace ZentaVik.FilterApi.Api
{
   using System;
   using System.Runtime.InteropServices;

   /// <summary>
   /// Class wrapper for nfapi.dll calls.
   /// </summary>
   public static class X64
   {
      /// <summary>
      /// Name of the API dll.
      /// </summary>
      private const string NfApiDllPath = @".\Data\Firewall\x64\nfapi";

      /// <summary>
      /// The network stream API entry point.
      /// </summary>
      /// <param name="driverName">
      /// The driver name.
      /// </param>
      /// <param name="pHandler">
      /// The p handler.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_init", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_init(string driverName, IntPtr pHandler);

      /// <summary>
      /// The nf_ free.
      /// </summary>
      [DllImport(NfApiDllPath, EntryPoint = "nf_free", CallingConvention = CallingConvention.Cdecl)]
      public static extern void nf_free();

      /// <summary>
      /// The nf_ register driver.
      /// </summary>
      /// <param name="driverName">
      /// The driver name.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_registerDriver", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_registerDriver(string driverName);

      /// <summary>
      /// The nf_un register driver.
      /// </summary>
      /// <param name="driverName">
      /// The driver name.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_unRegisterDriver", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_unRegisterDriver(string driverName);

      /// <summary>
      /// The nf_tcp set connection state.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="suspended">
      /// The suspended.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_tcpSetConnectionState", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_tcpSetConnectionState(ulong id, int suspended);

      /// <summary>
      /// The nf_tcp post send.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="buf">
      /// The buf.
      /// </param>
      /// <param name="len">
      /// The len.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_tcpPostSend", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_tcpPostSend(ulong id, IntPtr buf, int len);

      /// <summary>
      /// The nf_tcp post receive.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="buf">
      /// The buf.
      /// </param>
      /// <param name="len">
      /// The len.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_tcpPostReceive", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_tcpPostReceive(ulong id, IntPtr buf, int len);

      /// <summary>
      /// The nf_tcp close.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_tcpClose", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_tcpClose(ulong id);

      /// <summary>
      /// The nf_udp set connection state.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="suspended">
      /// The suspended.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_udpSetConnectionState", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_udpSetConnectionState(ulong id, int suspended);

      /// <summary>
      /// The nf_udp post send.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="remoteAddress">
      /// The remote address.
      /// </param>
      /// <param name="buf">
      /// The buf.
      /// </param>
      /// <param name="len">
      /// The len.
      /// </param>
      /// <param name="options">
      /// The options.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_udpPostSend", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_udpPostSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);

      /// <summary>
      /// The nf_udp post receive.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="remoteAddress">
      /// The remote address.
      /// </param>
      /// <param name="buf">
      /// The buf.
      /// </param>
      /// <param name="len">
      /// The len.
      /// </param>
      /// <param name="options">
      /// The options.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_udpPostReceive", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_udpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);

      /// <summary>
      /// The nf_add rule.
      /// </summary>
      /// <param name="pRule">
      /// The p rule.
      /// </param>
      /// <param name="toHead">
      /// The to head.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_addRule", CallingConvention = CallingConvention.Cdecl)]
      private static extern NF_STATUS nf_addRule(ref NF_RULE pRule, int toHead);

      /// <summary>
      /// The nf_delete rules.
      /// </summary>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_deleteRules", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_deleteRules();

      /// <summary>
      /// The nf_set tcp timeout.
      /// </summary>
      /// <param name="timeout">
      /// The timeout.
      /// </param>
      /// <returns>
      /// The <see cref="uint"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_setTCPTimeout", CallingConvention = CallingConvention.Cdecl)]
      public static extern uint nf_setTCPTimeout(uint timeout);

      /// <summary>
      /// The nf_tcp disable filtering.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_tcpDisableFiltering", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_tcpDisableFiltering(ulong id);

      /// <summary>
      /// The nf_udp disable filtering.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_udpDisableFiltering", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_udpDisableFiltering(ulong id);

      /// <summary>
      /// The nf_tcp is proxy.
      /// </summary>
      /// <param name="processId">
      /// The process id.
      /// </param>
      /// <returns>
      /// The <see cref="bool"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_tcpIsProxy", CallingConvention = CallingConvention.Cdecl)]
      private static extern bool nf_tcpIsProxy(uint processId);

      /// <summary>
      /// The nf_set options.
      /// </summary>
      /// <param name="nThreads">
      /// The n threads.
      /// </param>
      /// <param name="flags">
      /// The flags.
      /// </param>
      [DllImport(NfApiDllPath, EntryPoint = "nf_setOptions", CallingConvention = CallingConvention.Cdecl)]
      public static extern void nf_setOptions(uint nThreads, uint flags);

      /// <summary>
      /// The nf_complete tcp connect request.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="pConnInfo">
      /// The p conn info.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_completeTCPConnectRequest", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_completeTCPConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo);

      /// <summary>
      /// The nf_complete udp connect request.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="pConnInfo">
      /// The p conn info.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_completeUDPConnectRequest", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_completeUDPConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnInfo);

      /// <summary>
      /// The nf_get tcp conn info.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="pConnInfo">
      /// The p conn info.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_getTCPConnInfo", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_getTCPConnInfo(ulong id, ref NF_TCP_CONN_INFO pConnInfo);

      /// <summary>
      /// The nf_get udp conn info.
      /// </summary>
      /// <param name="id">
      /// The id.
      /// </param>
      /// <param name="pConnInfo">
      /// The p conn info.
      /// </param>
      /// <returns>
      /// The <see cref="NF_STATUS"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_getUDPConnInfo", CallingConvention = CallingConvention.Cdecl)]
      public static extern NF_STATUS nf_getUDPConnInfo(ulong id, ref NF_UDP_CONN_INFO pConnInfo);

      /// <summary>
      /// The nf_get process name w.
      /// </summary>
      /// <param name="processId">
      /// The process id.
      /// </param>
      /// <param name="buf">
      /// The buf.
      /// </param>
      /// <param name="len">
      /// The len.
      /// </param>
      /// <returns>
      /// The <see cref="bool"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_getProcessNameW", CallingConvention = CallingConvention.Cdecl)]
      private static extern bool nf_getProcessNameW(uint processId, IntPtr buf, int len);

      /// <summary>
      /// The nf_get process name from kernel.
      /// </summary>
      /// <param name="processId">
      /// The process id.
      /// </param>
      /// <param name="buf">
      /// The buf.
      /// </param>
      /// <param name="len">
      /// The len.
      /// </param>
      /// <returns>
      /// The <see cref="bool"/>.
      /// </returns>
      [DllImport(NfApiDllPath, EntryPoint = "nf_getProcessNameFromKernel", CallingConvention = CallingConvention.Cdecl)]
      private static extern bool nf_getProcessNameFromKernel(uint processId, IntPtr buf, int len);

      /// <summary>
      /// The nf_adjust process priviledges.
      /// </summary>
      [DllImport(NfApiDllPath, EntryPoint = "nf_adjustProcessPriviledges", CallingConvention = CallingConvention.Cdecl)]
      public static extern void nf_adjustProcessPriviledges();
   }
}
