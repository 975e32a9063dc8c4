/*
 * Exception signalling that the browser launch URL is blank or cannot be used.
 */
using System;

namespace EvtaRo;

public sealed class LaunchUrlValidationException : Exception
{
    public LaunchUrlValidationException()
        : base("The Fennotra Browser launch URL is blank or invalid. Provide an absolute URL, a host name, or a fully-qualified file path.")
    {
    }
}
