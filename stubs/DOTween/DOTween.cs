// Stand-in for DOTween (DG.Tweening): tweens driven by the engine stand-in's frame loop.
namespace DG.Tweening
{
    public class DOTween
    {
        public static void EngineStep(float deltaTime, float unscaledDeltaTime) { }
    }
}
