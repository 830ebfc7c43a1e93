/*
 * Tells whether a server preset was newly added or already existed.
 */
namespace BririRo.Core.Services;

public enum ServerPresetResult { Added, AlreadyPresent }
