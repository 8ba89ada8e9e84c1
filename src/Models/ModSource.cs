/*
 * Names where a mod comes from: Workshop or Cdn.
 */
namespace StalkerLauncher.Models;

public enum ModSource
{
    Workshop,
    Cdn
}
