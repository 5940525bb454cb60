using System;

namespace Spanner2
{
    public class OverlapProduct
    {
    }
}
