namespace ZentaVik.FilterApi.Api
{
   using System;
   using System.Runtime.InteropServices;

   /// <summary>
   /// The cbd_threadstart.
   /// </summary>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_threadStart();

   /// <summary>
   /// The cbd_threadend.
   /// </summary>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_threadEnd();

   /// <summary>
   /// The cbd_tcpconnectrequest.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pConnInfo">
   /// The p conn info.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo);

   /// <summary>
   /// The cbd_tcpconnected.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pConnInfo">
   /// The p conn info.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_tcpConnected(ulong id, ref NF_TCP_CONN_INFO pConnInfo);

   /// <summary>
   /// The cbd_tcpclosed.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pConnInfo">
   /// The p conn info.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_tcpClosed(ulong id, ref NF_TCP_CONN_INFO pConnInfo);

   /// <summary>
   /// The cbd_tcpreceive.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_tcpReceive(ulong id, IntPtr buf, int len);

   /// <summary>
   /// The cbd_tcpsend.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_tcpSend(ulong id, IntPtr buf, int len);

   /// <summary>
   /// The cbd_tcpcanreceive.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_tcpCanReceive(ulong id);

   /// <summary>
   /// The cbd_tcpcansend.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_tcpCanSend(ulong id);

   /// <summary>
   /// The cbd_udpcreated.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pConnInfo">
   /// The p conn info.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_udpCreated(ulong id, ref NF_UDP_CONN_INFO pConnInfo);

   /// <summary>
   /// The cbd_udpconnectrequest.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pConnReq">
   /// The p conn req.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq);

   /// <summary>
   /// The cbd_udpclosed.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pConnInfo">
   /// The p conn info.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_udpClosed(ulong id, ref NF_UDP_CONN_INFO pConnInfo);

   /// <summary>
   /// The cbd_udpreceive.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);

   /// <summary>
   /// The cbd_udpsend.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);

   /// <summary>
   /// The cbd_udpcanreceive.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_udpCanReceive(ulong id);

   /// <summary>
   /// The cbd_udpcansend.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_udpCanSend(ulong id);

   /// <summary>
   /// The cbd_datapartavailable.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pObject">
   /// The p object.
   /// </param>
   /// <returns>
   /// The <see cref="PF_DATA_PART_CHECK_RESULT"/>.
   /// </returns>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate PF_DATA_PART_CHECK_RESULT cbd_dataPartAvailable(ulong id, IntPtr pObject);

   /// <summary>
   /// The cbd_dataavailable.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pObject">
   /// The p object.
   /// </param>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate void cbd_dataAvailable(ulong id, IntPtr pObject);

   /// <summary>
   /// The cbd_tcpsetconnectionstate.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate NF_STATUS cbd_tcpSetConnectionState(ulong id, int suspended);

   /// <summary>
   /// The cbd_tcppostsend.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate NF_STATUS cbd_tcpPostSend(ulong id, IntPtr buf, int len);

   /// <summary>
   /// The cbd_tcppostreceive.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate NF_STATUS cbd_tcpPostReceive(ulong id, IntPtr buf, int len);

   /// <summary>
   /// The cbd_udpsetconnectionstate.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate NF_STATUS cbd_udpSetConnectionState(ulong id, int suspended);

   /// <summary>
   /// The cbd_udppostsend.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate NF_STATUS cbd_udpPostSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);

   /// <summary>
   /// The cbd_udppostreceive.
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
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   public delegate NF_STATUS cbd_udpPostReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);
}
