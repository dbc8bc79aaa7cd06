/*
 * Declares a parameterless WowException subtype whose NavigateBack flag is always false.
 */
using AlviRel.Model;

namespace AlviRel.Data.API.Exceptions;

public class WifiException : WowException
{
    public WifiException()
    {
    }

    public override bool NavigateBack => false;
}
