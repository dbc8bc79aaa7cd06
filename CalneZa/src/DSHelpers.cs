/*
 * A two-way map: each pair can be looked up from either side.
 */
using System.Collections.Generic;

namespace DSHelpers
{
    public class Bictionary<T1, T2>
    {
        public Dictionary<T1, T2> Forward { get; } = new Dictionary<T1, T2>();
        public Dictionary<T2, T1> Backward { get; } = new Dictionary<T2, T1>();

        public void Add(T1 first, T2 second)
        {
            Forward.Add(first, second);
            Backward.Add(second, first);
        }
    }
}
