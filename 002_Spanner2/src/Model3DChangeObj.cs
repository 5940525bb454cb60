using System;

namespace Spanner2
{
    public class Model3DChangeObj
    {
    }
}
