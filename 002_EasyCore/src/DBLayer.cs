using Microsoft.Data.Sqlite;
using System;
using EasyCore.Geography;

namespace EasyCore
{
    internal class DBLayer : ILayer
    {
        protected Map                     _parentMap;
        protected IRendererFactory        _rendererfactory;
        protected SqliteConnection        _mapConnection;
        protected string                  _layerDBName;        // Name the map database assigns to the layer - used to look up the adress of the table
        protected int                     _DBId;               // Mirror of Id field in database
        protected ShapeType               _shapeTypeId;        // Mirror of ShapeType field in database

        // After using - feature containers are dynamically allocated/waste collected
        // We're using arrays/enumeration cost for the search of valid quadkeys to lower memory requirements

        // Variables around quad keys loaded in this class - 
        //   used to determine if we want to handle a particular quadkey in this class or not in Draw()
        protected int             _quadKeyXMin;
        protected int             _quadKeyXMax;
        protected int             _quadKeyYMin;
        protected int             _quadKeyYMax;
        
        // Currently-in-memory features seen grouped by quadkey - 
        private LRUQueues.QueuedContainer[,] _featureContainers;

        // In memory - all features seen in the current dataset
        // Reset every time the dataset is changed
        InMemoryMultiQuadFeature[]           _allMultiQuadFeatures;

        public DBLayer(LayerType layerType, Map parentMap, string layerDBName)
        {
            this.LayerType = layerType;
            _parentMap     = parentMap;
            _layerDBName   = layerDBName;

            _rendererfactory = _parentMap.RendererFactory;

            // Find out which *SQLITE* database the server should be connected to 
            // based on the layer type - this assumes datatabases are split based on type of layer
            // e.g. all the navigational stuff in one "nav" database, all the topo in another
            switch (this.LayerType)
            {
                case EasyCore.LayerType.AirfieldHelipad:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.AirfieldMicrolight:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.AirfieldRegistered:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.AirfieldUnregistered:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.Runways:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.NDB:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.ReportingPointVFR:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.ReportingPoint:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.VORDME:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.VOR:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.Obstacles:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.WebCams:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.ParaHang:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                case EasyCore.LayerType.AirspaceATZ:
                case EasyCore.LayerType.AirspaceCTA:
                case EasyCore.LayerType.AirspaceCTR:
                case EasyCore.LayerType.AirspaceFAD:
                case EasyCore.LayerType.AirspaceFAP:
                case EasyCore.LayerType.AirspaceFAR:
                case EasyCore.LayerType.AirspaceFIR:
                case EasyCore.LayerType.AirspaceSpecial:
                case EasyCore.LayerType.AirspaceTMA:
                case EasyCore.LayerType.AirspaceUTA:
                case EasyCore.LayerType.AirspaceFANP:
                    _mapConnection = _parentMap.DBConnectionNav;
                    break;
                default:
                    _mapConnection = _parentMap.DBConnectionTopo;
                    break;
            }

            SqliteCommand mapcommand = new SqliteCommand(
                "SELECT Id, ShapeTypeId FROM Layer WHERE Name = @name", _mapConnection);
            mapcommand.Parameters.AddWithValue("@name", _layerDBName);
            SqliteDataReader mapDataReader = mapcommand.ExecuteReader();
            if (mapDataReader.HasRows)
            {
                while (mapDataReader.Read())
                {
                    _DBId = System.Convert.ToInt32(mapDataReader["Id"]);
                    _shapeTypeId = (ShapeType)System.Convert.ToInt32(mapDataReader["ShapeTypeId"]);
                }
            }
            mapDataReader.Close();
            mapcommand.Dispose();

            // Local copies of quad keys handled in this layer so less accesses to Map
            // and to determine where indexes should be started
            _quadKeyXMin = _parentMap.QuadKeyXMin;
            _quadKeyXMax = _parentMap.QuadKeyXMax;
            _quadKeyYMin = _parentMap.QuadKeyYMin;
            _quadKeyYMax = _parentMap.QuadKeyYMax;
            // Per layer - cached in a 2D array in memory
            // Accessed using right shifted bitmask indexing (quadkey >> 16) and (quadkey & 65535)
            if (this.ShapeType == ShapeType.POLYGON_WHOLE)
            {
                // Need some common - in memory structures
                SqliteCommand commandcount = new SqliteCommand(
                    "SELECT COUNT(*) FROM Feature WHERE LayerId = " + _DBId, _mapConnection);
                long totalfeatures = (long) commandcount.ExecuteScalar();
                commandcount.Dispose();
                // The array is sized from COUNT(*) and then filled in Id order.
                // GetFeatureInMemoryIndex binary-searches it, so the Ids must stay ascending.
                _allMultiQuadFeatures = new InMemoryMultiQuadFeature[totalfeatures]; // Guaranteed unique and increasing feature IDs per layer DB table

                SqliteCommand command = new SqliteCommand(
                    "SELECT Id FROM Feature" +
                    " WHERE LayerId = " + _DBId +
                    " ORDER BY Id", _mapConnection);
                SqliteDataReader dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    int index = 0;
                    while (dr.Read())
                    {
                        int id = System.Convert.ToInt32(dr["Id"]);
                        _allMultiQuadFeatures[index]._DBId = id;
                        _allMultiQuadFeatures[index]._featureDetails = null;
                        _allMultiQuadFeatures[index]._referenceCount = 0;
                        _allMultiQuadFeatures[index]._rendered = false;
                        index++;
                    }
                }
                dr.Close();
                command.Dispose();

                // These containers contain an index into the _allMultiQuadFeatures array
                _featureContainers = new MultiQuadFeatureIndexContainer[_quadKeyXMax - _quadKeyXMin + 1, _quadKeyYMax - _quadKeyYMin + 1];
                for (int xindex = 0; xindex < _quadKeyXMax - _quadKeyXMin + 1; xindex++)
                {
                    for (int yindex = 0; yindex < _quadKeyYMax - _quadKeyYMin + 1; yindex++)
                    {
                        _featureContainers[xindex, yindex] = new MultiQuadFeatureIndexContainer();
                        // Need to tell the container about the in memory array
                        ((MultiQuadFeatureIndexContainer)_featureContainers[xindex, yindex]).FeatureArray = _allMultiQuadFeatures;
                    }
                }
            }
            else
            {
                _featureContainers = new FeatureContainer[_quadKeyXMax - _quadKeyXMin + 1, _quadKeyYMax - _quadKeyYMin + 1];
                for (int xindex = 0; xindex < _quadKeyXMax - _quadKeyXMin + 1; xindex++)
                {
                    for (int yindex = 0; yindex < _quadKeyYMax - _quadKeyYMin + 1; yindex++)
                    {
                        _featureContainers[xindex, yindex] = new FeatureContainer();
                    }
                }
            }

            // The layer's visibility follows the settings, but it is only updated when the
            // settings change. Before the first event, Visible keeps its default value.
            Settings.GetInstance().SettingsChangeEvent += HandleSettingsChangeEvent;
        }

        private void HandleSettingsChangeEvent(Settings settings)
        {
            this.Visible = settings.LayerVisible(this.LayerType);
        }

        //
        // Lays out properties imposed on us from the ILayer interface
        //
        public LayerType LayerType { get; set; }
        public ShapeType ShapeType { get { return _shapeTypeId; } } // Mirror of ShapeTypeId field loaded from Database
        public bool Visible { get; set; }
        public IRenderer Renderer { get; set; }

        /// <summary>
        /// Finds a feature's position in the Id-sorted _allMultiQuadFeatures array by binary
        /// search. Returns Length when the Id is not found, so callers compare the result against
        /// Length.
        /// </summary>
        private int GetFeatureInMemoryIndex(int dbId)
        {
            int start = 0;
            int end = _allMultiQuadFeatures.Length - 1;

            while (start < end)
            {
                // Rounding mid up is needed because the branch sets start = mid. With start 3 and
                // end 4, mid is 4, so start always moves forward and the loop cannot get stuck.
                int mid = (start + end + 1) / 2; // ceiling(start + end)/2

                if (dbId >= _allMultiQuadFeatures[mid]._DBId)
                {
                    start = mid;
                }
                else
                {
                    end = mid - 1;
                }
            }

            // When the array is empty, end is -1, the loop never runs and start == end fails, so
            // Length (0) is returned without indexing.
            if (start == end && _allMultiQuadFeatures[start]._DBId == dbId)
                return start;

            return _allMultiQuadFeatures.Length;
        }

        public void Draw(GeoRect clipRect)
        {
            // Get all the quadkeys that overlap our ractangulare
            System.Collections.Generic.IEnumerable<int> quadkeys = QuadKey.GetOverlappingQuadKeys(clipRect);
            if (this.ShapeType == ShapeType.POLYGON_WHOLE)
            {
                foreach (int quadkey in quadkeys)
                {
                    // Make sure that the quadkey is relevant to our layer
                    int xindex = (quadkey >> 16) - _quadKeyXMin;
                    if (xindex >= 0 && xindex < (_quadKeyXMax - _quadKeyXMin + 1))
                    {
                        int yindex = (quadkey & 65535) - _quadKeyYMin;
                        if (yindex >= 0 && yindex < (_quadKeyYMax - _quadKeyYMin + 1))
                        {
                            MultiQuadFeatureIndexContainer container = _featureContainers[xindex, yindex] as MultiQuadFeatureIndexContainer;
                            this._parentMap._debugTotalContainers++;
            // If the tile's container is already queued, its index list is still in memory. Touch
            // marks it as recently used so it is evicted later.
            if (container.Queued)
                            {
                                // LRU queue entry request - slightly faster
                                this._parentMap._debugCachedContainers++;
                                container.Touch();
                            }
                            else
                            {
                                #region Draw using database access
                                this._parentMap._debugUncachedContainers++;
                                // No need to check for a non-null FeatureIndexList - if the object isn't queued then its FeatureIndexList will be set to null                        
                                container.AddToQueue();

                                // Load polys and add them to the queue
                                container.FeatureIndexList = new System.Collections.Generic.List<int>();
                                SqliteCommand command = new SqliteCommand(
                                    "SELECT B.Id FROM MultiQuadFeatureQuadKeyMatch A, Feature B WHERE A.QuadKey = " +
                                    quadkey +
                                    " AND A.FeatureId = B.Id" +
                                    " AND B.LayerId = " +
                                    _DBId,
                                    _mapConnection);
                                        SqliteDataReader dr = command.ExecuteReader();
                                        if (dr.HasRows)
                                        {
                                            while (dr.Read())
                                            {
                                                int dbid = System.Convert.ToInt32(dr["Id"]);
                                                // Features excluded by date are left out of the
                                                // cached list, so they stay hidden until the tile is
                                                // loaded again.
                                                if (!_parentMap.DateExcludedFeature(dbid))
                                                {
                                            int memoryindex = GetFeatureInMemoryIndex(dbid);
                                            if (memoryindex < _allMultiQuadFeatures.Length)
                                            {
                                                container.FeatureIndexList.Add(memoryindex);
                                                // Load any not yet loaded features
                                                if (_allMultiQuadFeatures[memoryindex]._referenceCount == 0)
                                                {
                                                    DBFeature dbFeature =
                                                        _rendererfactory.CreateResourceCachingDBFeature(_mapConnection, dbid);
                                                    _allMultiQuadFeatures[memoryindex]._featureDetails = dbFeature;
                                                    }
                                                // Increment the reference count
                                                _allMultiQuadFeatures[memoryindex]._referenceCount++;
                                                }
                                        }
                                    }
                                }
                                dr.Close();
                                command.Dispose();
                                #endregion
                            }
                            // Both memory based and database access drawing...
                            // Load the features
                            if (container.FeatureIndexList != null)
                            {
                                foreach (int index in container.FeatureIndexList)
                                {
                                    // A polygon that spans several visible tiles is listed in each
                                    // of them. The _rendered flag makes sure it is drawn only once
                                    // per Draw call.
                                    if (!_allMultiQuadFeatures[index]._rendered)
                                    {
                                        #region draw 
                                        Renderer.Render(_allMultiQuadFeatures[index]._featureDetails);
                                        #endregion
                                        // Mark index as drawn
                                        _allMultiQuadFeatures[index]._rendered = true;
                                    }
                                }
                            }
                        }
                    }
                }
                // Reset the rendered flag
                for (int index = 0; index < _allMultiQuadFeatures.Length; index++)
                    _allMultiQuadFeatures[index]._rendered = false;
            }
            else // Simpler quadkey based rendering
            {
                foreach (int quadkey in quadkeys)
                {
                    // Make sure that the quadkey is relevant to our layer
                    int xindex = (quadkey >> 16) - _quadKeyXMin;
                    if (xindex >= 0 && xindex < (_quadKeyXMax - _quadKeyXMin + 1))
                    {
                        int yindex = (quadkey & 65535) - _quadKeyYMin;
                        if (yindex >= 0 && yindex < (_quadKeyYMax - _quadKeyYMin + 1))
                        {
                            FeatureContainer container = _featureContainers[xindex, yindex] as FeatureContainer;
                            this._parentMap._debugTotalContainers++;
                            if (container.Queued)
                            {
                                // LRU queue entry request - slightly faster
                                this._parentMap._debugCachedContainers++;
                                container.Touch();
                            }
                            else
                            {
                                #region Draw using database access
                                this._parentMap._debugUncachedContainers++;
                                // No need to check for a non-null FeatureList - if the object isn't queued then its FeatureList will be set to null                        
                                container.AddToQueue();

                                // Load polys and add them to the queue
                                container.FeatureList = new System.Collections.Generic.List<IFeature>();
                                SqliteCommand command = new SqliteCommand(
                                    "SELECT Id, Name, Lat, Lon, Ident, Elevation, Freq" +
                                    " FROM Feature" +
                                    " WHERE LayerId = " + _DBId +
                                    " AND QuadKey = " + quadkey,
                                    _mapConnection);
                                SqliteDataReader dr = command.ExecuteReader();
                                if (dr.HasRows)
                                {
                                    while (dr.Read())
                                    {
                                        int id = System.Convert.ToInt32(dr[0]); // Id
                                        if (!_parentMap.DateExcludedFeature(id))
                                        {
                                            string name = dr.IsDBNull(1) ? "" : System.Convert.ToString(dr[1]);
                                            double lat = dr.IsDBNull(2) ? 0 : System.Convert.ToDouble(dr[2]);
                                            double lon = dr.IsDBNull(3) ? 0 : System.Convert.ToDouble(dr[3]);
                                            string ident = dr.IsDBNull(4) ? "" : System.Convert.ToString(dr[4]);

                                            // Assumes this is in feet
                                            string elevationString = dr.IsDBNull(5) ? "" : System.Convert.ToString(dr[5]);
                                            // An empty or null elevation becomes -1 and is not
                                            // converted. A real elevation in feet is converted to
                                            // meters.
                                            double elevation = (elevationString.Length == 0) ? -1 : System.Convert.ToDouble(elevationString);
                                            if (elevation >= 0)
                                                elevation = Convert.FeetToMeters(elevation);

                                            string freq = dr.IsDBNull(6) ? "" : System.Convert.ToString(dr[6]);
                                            // Missing text fields become "" and a missing lat or
                                            // lon becomes 0 before the feature is built.
                                            DBFeature dbFeature = _rendererfactory.CreateResourceCachingDBFeature(_mapConnection, id, name, lat, lon, ident, this.LayerType, elevation, freq);
                                            container.FeatureList.Add(dbFeature);
                                        }
                                    }
                                }
                                dr.Close();
                                command.Dispose();
                                #endregion
                            }
                            // Both memory based and database access drawing...
                            if (container.FeatureList != null)
                            {
                                // Features are rendered once for each tile that contains them.
                                // This is correct only if each feature is stored under a single
                                // QuadKey, as the query on one QuadKey suggests.
                                foreach (IFeature dbfeature in container.FeatureList)
                                {
                                    // Contains the call to the renderer - and whatever renderer overriding is needed
                                    this.Renderer.Render(dbfeature);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
