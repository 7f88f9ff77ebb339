/*
 * Lists four possible results of a preset upgrade; no logic here.
 */
namespace Jaltalix.Core;

public enum PresetUpgrade{Unchanged,Recorded,DiscordVoiceAdded,NeedsSpace}
