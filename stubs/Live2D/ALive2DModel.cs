// Stand-in for the Live2D Cubism 2 SDK's live2d.ALive2DModel (model parameters kept in lists, no rendering).
using System.Collections.Generic;

namespace live2d
{
    public class ALive2DModel
    {
        private readonly List<string> paramIds = new List<string>();
        private readonly List<float> paramValues = new List<float>();

        // an id asked for the first time becomes a new parameter (value 0)
        public int getParamIndex(string paramId)
        {
            int index = paramIds.IndexOf(paramId);
            if (index < 0)
            {
                paramIds.Add(paramId);
                paramValues.Add(0f);
                index = paramIds.Count - 1;
            }
            return index;
        }

        public float getParamFloat(int paramIndex)
        {
            return paramValues[paramIndex];
        }

        public void setParamFloat(int paramIndex, float value)
        {
            paramValues[paramIndex] = value;
        }
    }
}
