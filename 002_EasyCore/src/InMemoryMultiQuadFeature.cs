namespace EasyCore
{
    /// <summary>
    /// Shared by several map quads; the reference count tracks how many quads still hold it, and
    /// the rendered flag stops a feature that crosses quad edges being drawn twice.
    /// </summary>
    public struct InMemoryMultiQuadFeature
    {
        public int _DBId;               // Id of feature
        public int _referenceCount;     // Number of Quads that reference this feature
        public IFeature _featureDetails; // Details of feature
        public bool _rendered;          // Whether displayed (for rendering over quad boundaries)
    }
}
