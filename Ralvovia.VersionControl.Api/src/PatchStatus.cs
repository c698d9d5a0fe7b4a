/*
 * Lists outcomes of obtaining a patch: none available, created, existing one found, or creation
 * failed.
 */
namespace Ralvovia.VersionControl.Api
{
    public enum PatchStatus
    {
        NoPatchAvailable,
        CreatedPatch,
        FoundExistingPatch,
        PatchCouldNotBeCreated,
    }
}
