/*
 * Enums that the stream, licence and remote-control code switch on. AudioMode follows the order
 * of the items in AudioModeCombo, because the combo's index is cast to it.
 */
namespace BraroLix;

internal enum AudioMode { DesktopMix, AppOnly, DesktopExcludeVrchat }

internal enum VideoEncoder { Cpu, Nvenc, Amf }

internal enum ClientMochiTier { Lite, Standard, Pro }

internal enum VrchatCommandKind { Unknown, Auth, Move, Scroll, TypeCharacter, SpecialKey, LeftDown, LeftUp }
