/*
 * Exception signalling that no valid client ID was provided.
 */
using System;

namespace EvtaRo;

public sealed class AccountCodeValidationException : Exception
{
    public AccountCodeValidationException()
        : base("A valid Fennotra Client ID is required.")
    {
    }
}
