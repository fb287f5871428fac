using System.Collections.Generic;

namespace PriviRen.RC
{
	/// <summary>
	/// Where a wire packet of a given type may travel: the lane it may ride,
	/// what happens when the lane fails, and how the bridge treats it.
	/// Unknown types never touch a lane.
	/// </summary>
	internal static class PacketRouting
	{
		public const string LaneData = "data";
		public const string LaneAudio = "audio";
		public const string LaneFile = "file";

		/// <summary>The contract's type numbers eligible to ride a lane at all.</summary>
		public static IReadOnlyList<byte> LaneEligibleTypes { get; } =
			new byte[] { 2, 3, 5, 10, 11, 12, 13, 14, 15 };

		private static readonly PacketRoute BridgeOnlyControl = new PacketRoute(
			"control command",
			LanePolicy.None, BridgePolicy.Swallow, "");

		public static PacketRoute For(byte type) =>
			type switch
			{
				2 => new(
					"full frame",
					LanePolicy.FallBack, BridgePolicy.Propagate, LaneData),
				3 => new(
					"secure frame",
					LanePolicy.FallBack, BridgePolicy.Propagate, LaneData),
				5 => new(
					"tile delta",
					LanePolicy.FallBack, BridgePolicy.Propagate, LaneData),
				13 => new(
					"block frame",
					LanePolicy.FallBack, BridgePolicy.Propagate, LaneData),
				RcPacket.SnapshotLegacy => new(
					"snapshot (legacy)",
					LanePolicy.FallBack, BridgePolicy.Propagate, LaneData),
				RcPacket.Snapshot => new(
					"snapshot",
					LanePolicy.FallBack, BridgePolicy.Propagate, LaneData),
				RcPacket.Pointer => new(
					"pointer",
					LanePolicy.FallBack, BridgePolicy.Swallow, LaneData),
				12 => new(
					LaneAudio,
					LanePolicy.FallBack, BridgePolicy.Swallow, LaneAudio),
				10 => new(
					"file envelope",
					LanePolicy.AbortOnFailure, BridgePolicy.Propagate, LaneFile),
				4 => new(
					"heartbeat",
					LanePolicy.None, BridgePolicy.Propagate, ""),
				9 => BridgeOnlyControl,
				_ => new(
					$"type {type}",
					LanePolicy.None, BridgePolicy.Swallow, ""),
			};

		/// <summary>Convenience for eligibility checks at sites without drop policy.</summary>
		public static bool MayRideALane(byte type) => For(type).MayRideALane;
	}
}
