// Stand-in for the Live2D Cubism 2 SDK's live2d.Live2DModelUnity (a model with its draw parameters, no rendering).
namespace live2d
{
    public class Live2DModelUnity : ALive2DModel
    {
        private readonly DrawParam drawParam = new DrawParam();

        public DrawParam getDrawParam()
        {
            return drawParam;
        }
    }
}
