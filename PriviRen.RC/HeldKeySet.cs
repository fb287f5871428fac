using System;

namespace PriviRen.RC
{
	/// <summary>
	/// Client-side ledger of keys this process currently knows to be DOWN on the
	/// server side (KEYDOWN sent, matching KEYUP not yet sent). It never
	/// synthesises repeats; it backs releasing held keys.
	/// Not thread-safe: use it from a single thread.
	/// </summary>
	internal sealed class HeldKeySet
	{
		private readonly bool[] _down = new bool[256];
		private readonly ushort[] _scan = new ushort[256];
		private readonly uint[] _flags = new uint[256];

		/// <summary>
		/// Casting to uint makes a negative vk compare as huge, so one bound check rejects both
		/// ends.
		/// </summary>
		public bool IsDown(int vk) => (uint)vk <= InputWire.MaxVk && _down[vk];

		/// <summary>
		/// Records a key-down edge; a repeat of an already-held key only
		/// refreshes its scan and flags.
		/// </summary>
		public void MarkDown(ushort vk, ushort scan, uint flags)
		{
			// Out-of-range VKs are dropped silently rather than thrown.
			if (vk > InputWire.MaxVk)
				return;
			_down[vk] = true;
			_scan[vk] = scan;
			_flags[vk] = flags;
		}

		public void MarkUp(ushort vk)
		{
			if (vk > InputWire.MaxVk)
				return;
			// Scan and flags are left stale here; every read is guarded by _down, so they are
			// never returned.
			_down[vk] = false;
		}

		/// <summary>Single edge entry for callers that already have the key state.</summary>
		public void Mark(ushort vk, bool down, ushort scan, uint flags)
		{
			if (down) MarkDown(vk, scan, flags);
			else MarkUp(vk);
		}

		public bool TryGetPress(int vk, out ushort scan, out uint flags)
		{
			if (!IsDown(vk))
			{
				scan = 0;
				flags = 0;
				return false;
			}
			scan = _scan[vk];
			flags = _flags[vk];
			return true;
		}

		/// <summary>
		/// Synthesises a KEYUP through <paramref name="release"/> for the matching held keys
		/// (ascending VK order up to <see cref="InputWire.MaxVk"/>), clearing them.
		/// </summary>
		public int ReleaseWhere(
			Func<int, bool> match,
			Action<ushort, ushort, uint> release)
		{
			if (match is null)
				throw new ArgumentNullException(nameof(match));
			if (release is null)
				throw new ArgumentNullException(nameof(release));
			int n = 0;
			for (int vk = 0; vk <= InputWire.MaxVk; vk++)
			{
				if (!_down[vk] || !match(vk)) continue;
				var scan = _scan[vk];
				var flags = _flags[vk];
				// The key is cleared and counted before the callback runs, so a release that
				// throws or re-enters still leaves it marked up.
				_down[vk] = false;
				n++;
				release((ushort)vk, scan, flags);
			}
			return n;
		}

		public int ReleaseAll(Action<ushort, ushort, uint> release) =>
			ReleaseWhere(_ => true, release);

		/// <summary>
		/// Forgets held keys without sending any KEYUP; use ReleaseAll to release them first.
		/// </summary>
		public void Clear()
		{
			Array.Clear(_down, 0, _down.Length);
			Array.Clear(_scan, 0, _scan.Length);
			Array.Clear(_flags, 0, _flags.Length);
		}

		/// <summary>How many keys the ledger thinks are currently down (diagnostics only).</summary>
		public int HeldCount
		{
			get
			{
				int n = 0;
				for (int i = 0; i <= InputWire.MaxVk; i++) if (_down[i]) n++;
				return n;
			}
		}
	}
}
