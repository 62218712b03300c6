// Stand-in for the Live2D Cubism 2 framework's live2d.framework.L2DBaseModel (holds the Live2D model, no rendering).
using live2d;

namespace live2d.framework
{
    public class L2DBaseModel
    {
        protected Live2DModelUnity live2DModel = new Live2DModelUnity();

        public ALive2DModel getLive2DModel()
        {
            return live2DModel;
        }
    }
}
