/*
 * A sealed service type that declares no members.
 */
namespace MediaCatalog.Services;

public sealed class FileActionService
{
}
