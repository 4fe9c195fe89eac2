using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Media.Transformation;

namespace TorvoTor.Helpers;

/// <summary>Animates RenderTransform between the "translateX(...)" values the views' keyframes set;
/// Avalonia 12 registers no animator for that property itself.</summary>
public sealed class TransformAnimator : InterpolatingAnimator<ITransform?>
{
    public override ITransform? Interpolate(double progress, ITransform? oldValue, ITransform? newValue) =>
        TransformOperations.Interpolate(oldValue as TransformOperations ?? TransformOperations.Identity,
            newValue as TransformOperations ?? TransformOperations.Identity, progress);

    public static void Register() => Animation.RegisterCustomAnimator<ITransform?, TransformAnimator>();
}
