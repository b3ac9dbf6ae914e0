namespace SC.Common
{
    /// <summary>
    /// A pair of values, for code that targets frameworks without System.Tuple.
    /// </summary>
    public class TupleNET35<T1, T2>
    {
        public TupleNET35(T1 item1, T2 item2)
        {
            this.Item1 = item1;
            this.Item2 = item2;
        }

        public T1 Item1 { get; private set; }

        public T2 Item2 { get; private set; }
    }
}
