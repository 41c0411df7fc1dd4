using System.Collections.Generic;

namespace EasyCore
{
    // This is the container in which we will store lists of features to avoid database accesses
    // e.g. if the user moves backwards and forwards
    // The container will be managed from the LRUQueue class in memory
    internal class FeatureContainer : LRUQueues.QueuedContainer
    {
        /// <summary>
        /// The list is null while the container is not in the LRU queue.
        /// </summary>
        public List<IFeature> FeatureList { get; set; } // Dynamically loaded

        /// <summary>
        /// Called when the LRU queue evicts this tile. Dropping the list lets the garbage collector
        /// free the features, and a null list tells Draw nothing is cached.
        /// </summary>
        public override void RemovedFromQueue()
        {
            FeatureList = null;
        }

        public FeatureContainer()
        {
            FeatureList = null;
        }
    }
}
