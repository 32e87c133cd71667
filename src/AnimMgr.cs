using UnityEngine;

/// <summary>
/// Splits a 0..1 progress into consecutive blocks of frames. After FrameBegin each IsInFrame(length)
/// declares the next block and tells whether the progress is in it, with subT the progress inside.
/// The last block also holds the end (t = 1), where a timeline rests. An update that passes a
/// block's end reports it once more with subT 1 and isLastFrame, so each block ends on its final
/// pose, and its end is seen exactly once per pass however few updates there are.
/// </summary>
public class AnimMgr
{
    public float subT;
    /// <summary>Frames declared since FrameBegin: where the next block starts.</summary>
    public int frames;
    float cur, prev;
    int total;
    bool begun;

    public void FrameBegin(float t01, int totalFrames)
    {
        var now = Mathf.Clamp01(t01) * totalFrames;
        // The first update has no earlier point (NaN is in no block and passes no end); progress
        // going back starts a new pass from before the first block.
        prev = !begun ? float.NaN : now < cur ? -1 : cur;
        begun = true;
        cur = now;
        total = totalFrames;
        frames = 0;
        subT = 0;
    }

    public bool IsInFrame(int length) => IsInFrame(length, out _, out _);

    public bool IsInFrame(int length, out bool isFirstFrame) => IsInFrame(length, out isFirstFrame, out _);

    public bool IsInFrame(int length, out bool isFirstFrame, out bool isLastFrame)
    {
        float start = frames, end = frames += length;
        bool In(float f) => f >= start && (f < end || end >= total);
        isLastFrame = length > 0 && prev < end && cur >= end;
        var inBlock = length > 0 && (In(cur) || isLastFrame);
        isFirstFrame = inBlock && !In(prev);
        if (inBlock) subT = isLastFrame ? 1 : Mathf.Clamp01((cur - start) / length);
        return inBlock;
    }
}
