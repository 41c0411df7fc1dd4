using System.Collections.Generic;

namespace EasyCore
{
    // This is the container in which we will store lists of index into the 'all multi quad features'
    //   to avoid database accesses
    //   e.g. if the user moves backwards and forwards
    // The container will be managed from the LRUQueue class in memory
    internal class MultiQuadFeatureIndexContainer : LRUQueues.QueuedContainer
    {
        /// <summary>
        /// Holds indexes into FeatureArray. It is null while the container is not in the LRU queue.
        /// </summary>
        public List<int> FeatureIndexList { get; set; } // Dynamically loaded
        public InMemoryMultiQuadFeature[] FeatureArray { get; set; }

        /// <summary>
        /// Each index in this tile holds one reference on a shared entry in FeatureArray. When the
        /// last tile that uses a feature is evicted, the feature's details are released.
        /// </summary>
        public override void RemovedFromQueue()
        {
            if (FeatureArray != null && FeatureIndexList != null)
            {
                foreach (int index in FeatureIndexList)
                {
                    // Decrement the reference count on the feature - 
                    //   if it's not used anymore we need to free it
                    if (--FeatureArray[index]._referenceCount == 0)
                        FeatureArray[index]._featureDetails = null;
                }
                // Clearing the list means a second eviction cannot decrement the counts twice.
                FeatureIndexList = null;
            }
        }

        public MultiQuadFeatureIndexContainer()
        {
            FeatureIndexList = null;
        }
    }
}
