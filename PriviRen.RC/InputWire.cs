using System;
using System.Collections.Generic;
using System.Globalization;

namespace PriviRen.RC
{
	/// <summary>
	/// One KEYDOWN/KEYUP wire event: virtual key, scan code, wire flags and edge.
	/// </summary>
	internal readonly struct KeyWireEvent
	{
		public KeyWireEvent(ushort vk, ushort scan, uint flags, bool isDown)
		{
			Vk = vk;
			Scan = scan;
			Flags = flags;
			IsDown = isDown;
		}

		public ushort Vk { get; }
		public ushort Scan { get; }
		public uint Flags { get; }
		public bool IsDown { get; }

		public bool Extended => (Flags & InputWire.KeyFlagExtended) != 0;
		public bool ScanTrusted => (Flags & InputWire.KeyFlagScanTrusted) != 0 && Scan != 0;
		public bool IsRepeat => (Flags & InputWire.KeyFlagRepeat) != 0;
	}

	/// <summary>
	/// Pure string codec for the KEYDOWN/KEYUP, LOCKSYNC and HWHEEL wire verbs,
	/// plus the key classes and capability bits that go with them.
	/// No WinForms / P/Invoke here so it is unit-testable.
	/// </summary>
	internal static class InputWire
	{
		public const string VerbKeyDown = "KEYDOWN";
		public const string VerbKeyUp = "KEYUP";
		public const string VerbLockSync = "LOCKSYNC";
		public const string VerbHWheel = "HWHEEL";

		/// <summary>Existing wheel control verb (<c>WHEEL</c>).</summary>
		public const string VerbWheel = "WHEEL";

		public const string VerbMouseDown = "MDOWN";
		public const string VerbMouseUp = "MUP";

		/// <summary>Move-only pointer verb.</summary>
		public const string VerbMouseMove = "MMOVE";

		/// <summary>Absolute pointer report verb.</summary>
		public const string VerbAbs = "ABS";

		/// <summary>Reset verb: all held pointer buttons must be released.</summary>
		public const string VerbReset = "RESET";

		public const string VerbSas = "SAS";

		/// <summary>Flag bit 0: extended key.</summary>
		public const uint KeyFlagExtended = 1u << 0;

		/// <summary>Flag bit 1: scan field is valid.</summary>
		public const uint KeyFlagScanTrusted = 1u << 1;

		/// <summary>Flag bit 2: autorepeat of a held key.</summary>
		public const uint KeyFlagRepeat = 1u << 2;

		// ---- wire VK range: only 0..255 travels ----
		public const ushort MaxVk = 255;

		// ---- Windows virtual-key codes used by the wire protocol ----
		public const ushort VkShift = 0x10;
		public const ushort VkControl = 0x11;
		public const ushort VkMenu = 0x12;   // Alt
		public const ushort VkLShift = 0xA0;
		public const ushort VkRShift = 0xA1;
		public const ushort VkLControl = 0xA2;
		public const ushort VkRControl = 0xA3;
		public const ushort VkLMenu = 0xA4;
		public const ushort VkRMenu = 0xA5;

		public const ushort VkLWin = 0x5B;
		public const ushort VkRWin = 0x5C;

		public const ushort VkCapital = 0x14;
		public const ushort VkNumLock = 0x90;
		public const ushort VkScroll = 0x91;
		public const ushort VkCancel = 0x03;
		public const ushort VkPause = 0x13;

		/// <summary>Caps bit 0: Meta/Win keys.</summary>
		public const int CapKeyMeta = 1 << 0;

		/// <summary>Caps bit 1: X1/X2 side buttons.</summary>
		public const int CapXButtons = 1 << 1;

		/// <summary>Caps bit 2: horizontal wheel (HWHEEL).</summary>
		public const int CapHWheel = 1 << 2;

		/// <summary>Caps bit 3: LOCKSYNC.</summary>
		public const int CapLockSync = 1 << 3;

		/// <summary>
		/// Caps bits this engine implements. Advertise this, never the peer's mask.
		/// </summary>
		public const int EngineCaps = CapKeyMeta | CapXButtons | CapHWheel | CapLockSync;

		/// <summary>Conservative floor when no caps mask arrived.</summary>
		public const int CapsLegacy = 0;

		/// <summary>Stats table key for the latest peer caps mask.</summary>
		public const string CapsStatsKey = "ICAPS";

		/// <summary>
		/// VK_CAPITAL, VK_NUMLOCK and VK_SCROLL — the lock keys.
		/// </summary>
		public static bool IsLockKey(int vk) => vk is VkCapital or VkNumLock or VkScroll;

		/// <summary>Modifier set: Shift, Ctrl, Alt, generic and left/right.</summary>
		public static bool IsModifier(int vk) =>
			vk is VkShift or VkControl or VkMenu
			or VkLShift or VkRShift or VkLControl or VkRControl or VkLMenu or VkRMenu;

		/// <summary>Modifiers plus both Win keys.</summary>
		public static bool IsModifierOrWin(int vk) => IsModifier(vk) || vk is VkLWin or VkRWin;

		/// <summary>Receiver no-repeat class: modifiers, Win, and lock keys together.</summary>
		public static bool IsRepeatSuppressed(int vk) => IsModifierOrWin(vk) || IsLockKey(vk);

		private static readonly ushort[] s_blindReleaseVks =
		{
			VkLWin, VkRWin,
			VkLShift, VkRShift, VkLControl, VkRControl, VkLMenu, VkRMenu,
		};

		/// <summary>
		/// Blind-release class: left/right modifiers and both Win keys. Lock keys are
		/// intentionally absent — they are toggles, never blindly re-sent.
		/// </summary>
		public static IReadOnlyList<ushort> BlindReleaseVks => s_blindReleaseVks;

		/// <summary>
		/// Left and right Shift drop any EXTENDED bit; every other key keeps its wire flags unchanged.
		/// </summary>
		public static uint SanitizeKeyFlags(ushort vk, uint flags) =>
			vk is VkLShift or VkRShift ? (flags & ~KeyFlagExtended) : flags;

		/// <summary>Is the capability bit set in the caps mask?</summary>
		public static bool Has(int caps, int bit) => (caps & bit) == bit;

		/// <summary>
		/// Single source for the KEYDOWN|/KEYUP| body (vk, scan and flags are decimal).
		/// </summary>
		public static string FormatKey(ushort vk, ushort scan, uint flags, bool isDown) =>
			string.Concat(
				isDown ? VerbKeyDown : VerbKeyUp, "|",
				vk.ToString(CultureInfo.InvariantCulture), "|",
				scan.ToString(CultureInfo.InvariantCulture), "|",
				flags.ToString(CultureInfo.InvariantCulture));

		public static string FormatKey(in KeyWireEvent e) => FormatKey(e.Vk, e.Scan, e.Flags, e.IsDown);

		/// <summary>
		/// Parses a KEYDOWN/KEYUP command (string or already-split parts).
		/// Malformed or out-of-range VK → <c>false</c>.
		/// </summary>
		public static bool TryParseKey(string command, out KeyWireEvent evt)
		{
			evt = default;
			if (string.IsNullOrEmpty(command))
				return false;
			return TryParseKey(command.Split('|'), out evt);
		}

		public static bool TryParseKey(string[] parts, out KeyWireEvent evt)
		{
			evt = default;
			if (parts == null || parts.Length < 2)
				return false;
			bool down;
			if (string.Equals(parts[0], VerbKeyDown, StringComparison.OrdinalIgnoreCase))
				down = true;
			else if (string.Equals(parts[0], VerbKeyUp, StringComparison.OrdinalIgnoreCase))
				down = false;
			else
				return false;
			if (!ushort.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var vk))
				return false;
			if (vk > MaxVk)
				return false; // out-of-range VK is invalid
			ushort scan = 0;
			uint flags = 0;
			// scan/flags are tolerant: missing or malformed columns become 0.
			if (parts.Length >= 3)
				ushort.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out scan);
			if (parts.Length >= 4)
				uint.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out flags);
			evt = new KeyWireEvent(vk, scan, flags, down);
			return true;
		}

		/// <summary>
		/// LOCKSYNC|caps|num|scroll — absolute lock-state alignment.
		/// </summary>
		public static string FormatLockSync(bool caps, bool num, bool scroll) =>
			string.Concat(VerbLockSync, "|",
				caps ? "1" : "0", "|",
				num ? "1" : "0", "|",
				scroll ? "1" : "0");

		public static bool TryParseLockSync(
			string command, out bool caps, out bool num, out bool scroll)
		{
			caps = num = scroll = false;
			if (string.IsNullOrEmpty(command))
				return false;
			return TryParseLockSync(command.Split('|'), out caps, out num, out scroll);
		}

		public static bool TryParseLockSync(
			string[] parts, out bool caps, out bool num, out bool scroll)
		{
			caps = num = scroll = false;
			if (parts == null || parts.Length < 4)
				return false;
			if (!string.Equals(parts[0], VerbLockSync, StringComparison.OrdinalIgnoreCase))
				return false;
			if (!TryParseBit(parts[1], out var c)) return false;
			if (!TryParseBit(parts[2], out var n)) return false;
			if (!TryParseBit(parts[3], out var s)) return false;
			caps = c; num = n; scroll = s;
			return true;
		}

		/// <summary>Bits are exactly 0 or 1 — anything else is invalid.</summary>
		private static bool TryParseBit(string s, out bool value)
		{
			value = false;
			if (s == null) return false;
			if (s == "1") { value = true; return true; }
			if (s == "0") { value = false; return true; }
			return false;
		}

		/// <summary>HWHEEL|x|y|delta|ctrl.</summary>
		public static string FormatHWheel(int x, int y, int delta, bool ctrl) =>
			string.Concat(VerbHWheel, "|",
				x.ToString(CultureInfo.InvariantCulture), "|",
				y.ToString(CultureInfo.InvariantCulture), "|",
				delta.ToString(CultureInfo.InvariantCulture), "|",
				ctrl ? "1" : "0");
		internal static class Button
		{
			public const string Left = "L";
			public const string Right = "R";
			public const string Middle = "M";
			public const string X1 = "X1";
			public const string X2 = "X2";
		}
	}
}
