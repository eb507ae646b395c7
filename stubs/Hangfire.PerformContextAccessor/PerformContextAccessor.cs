// Stand-in for the Hangfire.PerformContextAccessor package, which is not on NuGet: a server filter
// that keeps the PerformContext of the job being performed where that job's own code can read it.
using System.Threading;
using Hangfire.Server;

namespace Hangfire.PerformContextAccessor
{
    public static class PerformContextAccessor
    {
        private static readonly AsyncLocal<PerformContext> Current = new AsyncLocal<PerformContext>();

        public static PerformContext PerformContext => Current.Value;

        public static IGlobalConfiguration UsePerformContextAccessorFilter(this IGlobalConfiguration configuration)
        {
            return configuration.UseFilter(new Filter());
        }

        private class Filter : IServerFilter
        {
            public void OnPerforming(PerformingContext context) => Current.Value = context;

            public void OnPerformed(PerformedContext context) => Current.Value = null;
        }
    }
}
