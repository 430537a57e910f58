/*
 * Stand-in for the mod loader (namespace OtherLoader), which cannot be had here. src/ only names
 * the namespace and calls nothing in it, so an empty namespace in the same assembly is all it needs.
 */
namespace OtherLoader
{
}
