/*
 * Declares a parameterless WowException subtype whose NavigateBack flag is always true.
 */
using AlviRel.Model;

namespace AlviRel.Data.API.Exceptions;

public class DiskSpaceException : WowException
{
    public DiskSpaceException()
    {
    }

    public override bool NavigateBack => true;
}
