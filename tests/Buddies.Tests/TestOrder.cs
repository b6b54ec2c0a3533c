using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Buddies.Tests.BootedGameLast", "Buddies.Tests")]

namespace Buddies.Tests
{
    /// <summary>
    /// The tests that boot the whole game run last: a booted game leaves what a process keeps for
    /// its life (the home link's listener, the OS chrome's last frame, static hooks) behind it.
    /// </summary>
    public sealed class BootedGameLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
            => collections.OrderBy(c => c.DisplayName.Contains("engine stand-in") ? 1 : 0);
    }
}
