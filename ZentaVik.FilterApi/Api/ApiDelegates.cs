namespace ZentaVik.FilterApi.Api
{
   using System;

   /// <summary>
   /// The pf get nf event handler delegate.
   /// </summary>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfGetNfEventHandlerDelegate();

   /// <summary>
   /// The pf get process owner w delegate.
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
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfGetProcessOwnerWDelegate(uint processId, IntPtr buf, int len);

   /// <summary>
   /// The pf header add field delegate.
   /// </summary>
   /// <param name="ph">
   /// The ph.
   /// </param>
   /// <param name="name">
   /// The name.
   /// </param>
   /// <param name="value">
   /// The value.
   /// </param>
   /// <param name="toStart">
   /// The to start.
   /// </param>
   internal delegate void PfHeaderAddFieldDelegate(IntPtr ph, IntPtr name, IntPtr value, int toStart);

   /// <summary>
   /// The pf header clear delegate.
   /// </summary>
   /// <param name="ph">
   /// The ph.
   /// </param>
   internal delegate void PfHeaderClearDelegate(IntPtr ph);

   /// <summary>
   /// The pf header create delegate.
   /// </summary>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfHeaderCreateDelegate();

   /// <summary>
   /// The pf header field get name delegate.
   /// </summary>
   /// <param name="hf">
   /// The hf.
   /// </param>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfHeaderFieldGetNameDelegate(IntPtr hf);

   /// <summary>
   /// The pf header field get value delegate.
   /// </summary>
   /// <param name="hf">
   /// The hf.
   /// </param>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfHeaderFieldGetValueDelegate(IntPtr hf);

   /// <summary>
   /// The pf header free delegate.
   /// </summary>
   /// <param name="ph">
   /// The ph.
   /// </param>
   internal delegate void PfHeaderFreeDelegate(IntPtr ph);

   /// <summary>
   /// The pf header get field delegate.
   /// </summary>
   /// <param name="ph">
   /// The ph.
   /// </param>
   /// <param name="index">
   /// The index.
   /// </param>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfHeaderGetFieldDelegate(IntPtr ph, int index);

   /// <summary>
   /// The pf header remove fields delegate.
   /// </summary>
   /// <param name="ph">
   /// The ph.
   /// </param>
   /// <param name="name">
   /// The name.
   /// </param>
   /// <param name="exact">
   /// The exact.
   /// </param>
   internal delegate void PfHeaderRemoveFieldsDelegate(IntPtr ph, IntPtr name, int exact);

   /// <summary>
   /// The pf header size delegate.
   /// </summary>
   /// <param name="ph">
   /// The ph.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfHeaderSizeDelegate(IntPtr ph);

   /// <summary>
   /// The pf init delegate.
   /// </summary>
   /// <param name="pHandler">
   /// The p handler.
   /// </param>
   /// <param name="dataFolder">
   /// The data folder.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfInitDelegate(IntPtr pHandler, string dataFolder);

   /// <summary>
   /// The pf is filter active delegate.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="type">
   /// The type.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfIsFilterActiveDelegate(ulong id, PF_FilterType type);

   /// <summary>
   /// The pf object clear delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   internal delegate void PfObjectClearDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf object clone delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfObjectCloneDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf object create delegate.
   /// </summary>
   /// <param name="type">
   /// The type.
   /// </param>
   /// <param name="nStreams">
   /// The n streams.
   /// </param>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfObjectCreateDelegate(PF_ObjectType type, int nStreams);

   /// <summary>
   /// The pf object detach delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfObjectDetachDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf object free delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   internal delegate void PfObjectFreeDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf object get stream count delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfObjectGetStreamCountDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf object get stream delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <param name="index">
   /// The index.
   /// </param>
   /// <returns>
   /// The <see cref="IntPtr"/>.
   /// </returns>
   internal delegate IntPtr PfObjectGetStreamDelegate(IntPtr nativeObject, int index);

   /// <summary>
   /// The pf object get type delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfObjectGetTypeDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf object is read only delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfObjectIsReadOnlyDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf object set read only delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <param name="value">
   /// The value.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfObjectSetReadOnlyDelegate(IntPtr nativeObject, int value);

   /// <summary>
   /// The pf object set type delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <param name="type">
   /// The type.
   /// </param>
   internal delegate void PfObjectSetTypeDelegate(IntPtr nativeObject, PF_ObjectType type);

   /// <summary>
   /// The pf post object delegate.
   /// </summary>
   /// <param name="id">
   /// The id.
   /// </param>
   /// <param name="pObject">
   /// The p object.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfPostObjectDelegate(ulong id, IntPtr pObject);

   /// <summary>
   /// The pf read header delegate.
   /// </summary>
   /// <param name="pStream">
   /// The p stream.
   /// </param>
   /// <param name="pHeader">
   /// The p header.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfReadHeaderDelegate(IntPtr pStream, IntPtr pHeader);

   /// <summary>
   /// The pf set root ssl cert import flags delegate.
   /// </summary>
   /// <param name="flags">
   /// The flags.
   /// </param>
   internal delegate void PfSetRootSslCertImportFlagsDelegate(ulong flags);

   /// <summary>
   /// The pf set root ssl cert subject delegate.
   /// </summary>
   /// <param name="rootSubject">
   /// The root subject.
   /// </param>
   internal delegate void PfSetRootSslCertSubjectDelegate(string rootSubject);

   /// <summary>
   /// The pf stream copy to delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <param name="dstStream">
   /// The dst stream.
   /// </param>
   /// <returns>
   /// The <see cref="ulong"/>.
   /// </returns>
   internal delegate ulong PfStreamCopyToDelegate(IntPtr nativeObject, IntPtr dstStream);

   /// <summary>
   /// The pf stream read delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <param name="buffer">
   /// The buffer.
   /// </param>
   /// <param name="size">
   /// The size.
   /// </param>
   /// <returns>
   /// The <see cref="uint"/>.
   /// </returns>
   internal delegate uint PfStreamReadDelegate(IntPtr nativeObject, IntPtr buffer, uint size);

   /// <summary>
   /// The pf stream reset delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   internal delegate void PfStreamResetDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf stream seek delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <param name="offset">
   /// The offset.
   /// </param>
   /// <param name="origin">
   /// The origin.
   /// </param>
   /// <returns>
   /// The <see cref="ulong"/>.
   /// </returns>
   internal delegate ulong PfStreamSeekDelegate(IntPtr nativeObject, ulong offset, int origin);

   /// <summary>
   /// The pf stream set end of stream delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <returns>
   /// The <see cref="ulong"/>.
   /// </returns>
   internal delegate ulong PfStreamSetEndOfStreamDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf stream size delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <returns>
   /// The <see cref="ulong"/>.
   /// </returns>
   internal delegate ulong PfStreamSizeDelegate(IntPtr nativeObject);

   /// <summary>
   /// The pf stream write delegate.
   /// </summary>
   /// <param name="nativeObject">
   /// The native object.
   /// </param>
   /// <param name="buffer">
   /// The buffer.
   /// </param>
   /// <param name="size">
   /// The size.
   /// </param>
   /// <returns>
   /// The <see cref="uint"/>.
   /// </returns>
   internal delegate uint PfStreamWriteDelegate(IntPtr nativeObject, IntPtr buffer, uint size);

   /// <summary>
   /// The pf unzip stream delegate.
   /// </summary>
   /// <param name="pStream">
   /// The p stream.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfUnzipStreamDelegate(IntPtr pStream);

   /// <summary>
   /// The pf write header delegate.
   /// </summary>
   /// <param name="pStream">
   /// The p stream.
   /// </param>
   /// <param name="pHeader">
   /// The p header.
   /// </param>
   /// <returns>
   /// The <see cref="int"/>.
   /// </returns>
   internal delegate int PfWriteHeaderDelegate(IntPtr pStream, IntPtr pHeader);

   /// <summary>
   /// The protocol.
   /// </summary>
   public enum Protocol
   {
      /// <summary>
      /// The tcp.
      /// </summary>
      Tcp = 0,

      /// <summary>
      /// The udp.
      /// </summary>
      Udp = 1,

      /// <summary>
      /// The any protocol.
      /// </summary>
      Any = 2
   }

   /// <summary>
   /// The return code.
   /// </summary>
   public enum ReturnCode
   {
      /// <summary>
      /// The none.
      /// </summary>
      None = 0,

      /// <summary>
      /// The fail app start.
      /// </summary>
      FailAppStart = 1,

      /// <summary>
      /// The fail app set rules.
      /// </summary>
      FailAppSetRules = 2,

      /// <summary>
      /// The fail app allow.
      /// </summary>
      FailAppAllow = 3,

      /// <summary>
      /// The fail app block.
      /// </summary>
      FailAppBlock = 4,

      /// <summary>
      /// The succ app init.
      /// </summary>
      SuccAppInit = 5,

      /// <summary>
      /// The succ app set rules.
      /// </summary>
      SuccAppSetRules = 6,

      /// <summary>
      /// The succ app allow.
      /// </summary>
      SuccAppAllow = 7,

      /// <summary>
      /// The succ app block.
      /// </summary>
      SuccAppBlock = 8,

      /// <summary>
      /// The fail net start.
      /// </summary>
      FailNetStart = 9,

      /// <summary>
      /// The fail net setrules.
      /// </summary>
      FailNetSetrules = 10,

      /// <summary>
      /// The fail net add rule.
      /// </summary>
      FailNetAddRule = 11,

      /// <summary>
      /// The fail net set redirect uri.
      /// </summary>
      FailNetSetRedirectUri = 12,

      /// <summary>
      /// The fail net allow.
      /// </summary>
      FailNetAllow = 13,

      /// <summary>
      /// The fail net block.
      /// </summary>
      FailNetBlock = 14,

      /// <summary>
      /// The succ net start.
      /// </summary>
      SuccNetStart = 15,

      /// <summary>
      /// The succ net setrules.
      /// </summary>
      SuccNetSetrules = 16,

      /// <summary>
      /// The succ net add rule.
      /// </summary>
      SuccNetAddRule = 17,

      /// <summary>
      /// The succ net set redirect uri.
      /// </summary>
      SuccNetSetRedirectUri = 18,

      /// <summary>
      /// The succ net allow.
      /// </summary>
      SuccNetAllow = 19,

      /// <summary>
      /// The succ net block.
      /// </summary>
      SuccNetBlock = 20
   }
}
