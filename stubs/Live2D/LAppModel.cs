// Stand-in for the Live2D Cubism 2 sample's LAppModel (a blank model: parameters only, no motions, no rendering).
using live2d;
using live2d.framework;

public class LAppModel : L2DBaseModel
{
    public Live2DModelUnity GetLive2DModelUnity()
    {
        return live2DModel;
    }
}
