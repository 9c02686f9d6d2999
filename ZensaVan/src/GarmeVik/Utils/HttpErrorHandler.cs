/*
 * Callback signature that reports an exception together with a sender object.
 */
using System;

namespace GarmeVik.Utils
{
    public delegate void HttpErrorHandler(object sender, Exception e);
}
