/*
 * Reacts to idle events raised by the IdleStateHandler earlier in the pipeline. After write
 * inactivity it sends a 4-byte zero length frame as a heartbeat, and after read or all-idle
 * inactivity it closes the channel.
 */
using DotNetty.Transport.Channels;
using DotNetty.Handlers.Timeout;

namespace Tacho.CardReader.Client
{
    public class IdleHandler : ChannelHandlerAdapter
    {
        public override void UserEventTriggered(IChannelHandlerContext context, object @event)
        {
            var evt = @event as IdleStateEvent;
            if (evt != null)
                Handle(context, evt.State);
            base.UserEventTriggered(context, @event);
        }

        private static void Handle(IChannelHandlerContext context, IdleState state)
        {
            switch (state)
            {
                case IdleState.WriterIdle:
                    // With TachoClient's settings this fires after 15 s without writes.
                    context.WriteAndFlushAsync(context.Allocator.Buffer(4).WriteInt(0));
                    break;
                case IdleState.ReaderIdle:
                case IdleState.AllIdle:
                    context.CloseAsync();
                    break;
            }
        }
    }
}
