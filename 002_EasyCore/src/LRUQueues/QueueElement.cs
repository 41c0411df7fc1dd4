/*
 * Node of an index-linked queue: a container plus previous and next element indices.
 */
using System;

namespace EasyCore.LRUQueues
{
    internal struct QueueElement
    {
        internal QueuedContainer _queuedContainer;
        internal UInt32 _previousElementIndex;
        internal UInt32 _nextElementIndex;
    }
}
