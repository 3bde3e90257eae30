/*
 * Wraps a single exchange name, set once in the constructor.
 */
namespace IF.APM.Client.Direct
{
    public class ExchangeNameProvider
    {
        public string Exchange { get; }

        public ExchangeNameProvider(string exchange)
        {
            Exchange = exchange;
        }
    }
}
