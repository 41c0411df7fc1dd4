/*
 * Tracks up to 400 cached objects in least-recently-used order so that one can be evicted when the
 * cache is full. Each QueuedContainer stores its slot index in a static array of QueueElement
 * entries, which are chained into a doubly linked list by index. QueueSize stands for both "not
 * queued" and "no neighbour". AddToQueue takes a free slot or evicts an occupant, calling
 * RemovedFromQueue on it, and Touch moves a queued container to the most recent end. All state is
 * static, so every container shares one queue.
 */
using System;

namespace EasyCore.LRUQueues
{
    public abstract class QueuedContainer
    {

      public bool Queued
      {
          get{ return (_queueElementIndex != LRUQueue.QueueSize); }
      }

      public void AddToQueue()
      {
        if (!Queued)
        {
          LRUQueue.AddQueueElement( this );
        }
      }

      public void Touch()
      {
        if( Queued )
        {
          LRUQueue.TouchQueueElement( _queueElementIndex );
        }
      }

      // Implementors must release or clear all data held in this queued element
      public abstract void RemovedFromQueue();

      internal UInt32 _queueElementIndex;

      protected QueuedContainer()
      {
        // Starting at the sentinel marks a new container as not queued, so its first AddToQueue
        // call takes a slot.
        _queueElementIndex = LRUQueue.QueueSize;
      }
    };





  public static class LRUQueue
    {
      internal const uint QueueSize = 400;

      private static QueueElement[] _queueArray;
      internal static uint _noOfElements;
      internal static uint _firstElementIndex, _lastElementIndex;
      internal static uint _noOfCacheRequests;

      static LRUQueue()
      {
        _noOfElements = 0;
        _firstElementIndex = QueueSize;
        _lastElementIndex = QueueSize;
        _noOfCacheRequests = 0;
        _queueArray = new QueueElement[QueueSize];
      }

      public static void ResetNoOfRequests()
      {
        _noOfCacheRequests = 0;
      }

      /// <summary>
      /// Walks the list from the head, resets each container's index before calling
      /// RemovedFromQueue, and then empties the list. Because _noOfElements returns to 0, later
      /// additions reuse slots from 0 upward.
      /// </summary>
      public static void Flush() // remove all elements from the initialized queue
      {
        uint cIndex = _firstElementIndex;
        while (cIndex != QueueSize)
        {
          if (_queueArray[cIndex]._queuedContainer != null)
          {
            _queueArray[cIndex]._queuedContainer._queueElementIndex = QueueSize;
            _queueArray[cIndex]._queuedContainer.RemovedFromQueue();
          }
          cIndex = _queueArray[cIndex]._nextElementIndex;
        }

        _firstElementIndex = _lastElementIndex = QueueSize;
        _noOfElements = 0;
      }

      /// <summary>
      /// Unlinks a slot by joining its two neighbours. A sentinel neighbour means the slot sat at
      /// an end, so the head or tail index moves instead. The slot's own links are left as they
      /// were, and both callers relink it straight afterwards with AppendQueueElement.
      /// </summary>
      internal static void RemoveQueueElement(uint entryIndex)
      {
        uint nextElementIndex = _queueArray[entryIndex]._nextElementIndex;
        uint previousElementIndex = _queueArray[entryIndex]._previousElementIndex;

        if (nextElementIndex < QueueSize)
        {
          _queueArray[nextElementIndex]._previousElementIndex = previousElementIndex;
        }
        else
        {
          _lastElementIndex = previousElementIndex;
        }

        if (previousElementIndex < QueueSize)
        {
          _queueArray[previousElementIndex]._nextElementIndex = nextElementIndex;
        }
        else
        {
          _firstElementIndex = nextElementIndex;
        }
      }

      /// <summary>
      /// Links a slot at the tail, the most recently used end; when the list is empty, the slot
      /// also becomes the head.
      /// </summary>
      internal static void AppendQueueElement(uint entryIndex)
      {
        _queueArray[entryIndex]._nextElementIndex = QueueSize;
        _queueArray[entryIndex]._previousElementIndex = _lastElementIndex;

        if (_lastElementIndex < QueueSize)
        {
          _queueArray[_lastElementIndex]._nextElementIndex = entryIndex;
        }
        else
        {
          _firstElementIndex = entryIndex;
        }

        _lastElementIndex = entryIndex;
      }

      internal static void TouchQueueElement(uint entryIndex) // Mark as used
      {
        _noOfCacheRequests++;
        RemoveQueueElement(entryIndex);
        AppendQueueElement(entryIndex);
      }

      internal static void AddQueueElement(QueuedContainer newQueuedContainer)
      {
        _noOfCacheRequests++;
        uint newElementIndex;
        // Until all 400 slots have been handed out, slots are taken in order 0, 1, 2, and nothing
        // is evicted.
        if (_noOfElements < QueueSize)      // queue still not filled
        {
          newElementIndex = _noOfElements;
          _noOfElements++;
        }
        else  // throw last element out of queue - least recently used

        {
          // When we have more request for tile cache than the cache can hold
          // it is more efficient to take away from the start of the LRU queue
          if (_noOfCacheRequests <= QueueSize)
          {
            newElementIndex = _firstElementIndex;
          }
          else
          {
            newElementIndex = _lastElementIndex;
          }

          if (_queueArray[newElementIndex]._queuedContainer != null)
          {
            // removed from cache
            _queueArray[newElementIndex]._queuedContainer._queueElementIndex = QueueSize;
            _queueArray[newElementIndex]._queuedContainer.RemovedFromQueue();
          }
          RemoveQueueElement(newElementIndex);
        }

        _queueArray[newElementIndex]._queuedContainer = newQueuedContainer;
        newQueuedContainer._queueElementIndex = newElementIndex;
        AppendQueueElement(newElementIndex);
      }
    }
}
