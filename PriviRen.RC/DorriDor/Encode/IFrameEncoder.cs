/*
 * Frame encoder contract: name, slot and codec labels, a size check, activation hooks, keyframe
 * requests with a reason, encoding and commit.
 */
namespace DorriDor.Encode;

internal interface IFrameEncoder : IDisposable
{
    string Name { get; }
    string Slot { get; }
    bool CanEncode(int width, int height);
    string Codec { get; }
    string SubMode { get; }
    void OnActivated();
    void OnDeactivated();
    void RequestKeyframe(string why);
    EncodedFrame Encode(in FrameToEncode frame, ScreenSettings settings);
    void Commit();
}
