// Stand-in for the PCSC package (not served): makes established contexts.
namespace PCSC
{
    public sealed class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope)
        {
            var context = new SCardContext();
            context.Establish(scope);
            return context;
        }
    }
}
