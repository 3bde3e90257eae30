using System.Threading;
using System.Threading.Tasks;

namespace IF.Shoebox
{
    /// <summary>
    /// POST used by the Shoebox tools.
    /// </summary>
    public delegate Task<string> ShoeboxPost(string url, string json, CancellationToken cancellationToken);
}
