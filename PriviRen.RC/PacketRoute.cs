namespace PriviRen.RC;

/// <summary>
/// One route entry: name -> (<see cref="LanePolicy"/>, <see cref="BridgePolicy"/>, lane tag).
/// </summary>
internal readonly struct PacketRoute
{
    public PacketRoute(string name, LanePolicy lane, BridgePolicy bridge, string laneTag)
    {
        Name = name; Lane = lane; Bridge = bridge; LaneTag = laneTag;
    }

    public string Name { get; }
    public LanePolicy Lane { get; }
    public BridgePolicy Bridge { get; }
    public string LaneTag { get; }

    public bool MayRideALane => Lane != LanePolicy.None;
}
