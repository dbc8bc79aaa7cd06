/*
 * Declares a parameterless WowException subtype whose NavigateBack flag is always true.
 */
using AlviRel.Model;

namespace AlviRel.Data.API.Exceptions;

public class UnauthorizedException : WowException
{
    public UnauthorizedException()
    {
    }

    public override bool NavigateBack => true;
}
