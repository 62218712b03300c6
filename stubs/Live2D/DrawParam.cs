// Stand-in for the Live2D Cubism 2 SDK's draw parameters (live2d namespace): the model matrix only, no rendering.
namespace live2d
{
    public class DrawParam
    {
        // column-major 4x4 model matrix, identity until something places the model
        private readonly float[] matrix = { 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f };

        public float[] getMatrix()
        {
            return matrix;
        }
    }
}
