/*
 * Signature for handlers that receive an InfoEvent notice from a sender.
 */
using System;

namespace GarmeVik.Controllers
{
    public delegate void InformativeEventHandler(Object sender, InfoEvent e);
}
