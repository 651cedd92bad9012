/*
 * Callback shape for passing on a caught exception, used by IVpnService.OnException.
 */
using System;

namespace ZentaVik.VPNServices;

public delegate void LogExceptionEvent(Exception e);
