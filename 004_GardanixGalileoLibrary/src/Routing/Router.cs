/*
 * Dispatches packets to registered processors. Send offers each packet to every processor in the
 * order added, and each one whose CanProcessPacket accepts it gets ProcessPacket, so several may
 * handle one packet. Null processors are dropped when added, and an exception from one processor
 * stops the rest.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Routing
{
    public class Router
    {
        List<IProcessDataPacket> _processors = new List<IProcessDataPacket>();

        public Router()
        {

        }

        public Router(params IProcessDataPacket[] processors)
        {
            if (processors != null)
            {
                foreach (IProcessDataPacket processor in processors)
                {
                    AddProcessor(processor);
                }
            }
        }

        public void Send(DataPacket packet)
        {
            _processors.ForEach(processor =>
            {
                if (processor.CanProcessPacket(packet))
                    processor.ProcessPacket(packet);
            });
        }

        public void AddProcessor(IProcessDataPacket processor)
        {
            if (processor != null)
                _processors.Add(processor);
        }

    }
}
