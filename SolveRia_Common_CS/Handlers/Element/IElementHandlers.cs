/*
 * Declares the calls each element kind offers SolveRia, the same for objects, slabs and roofs:
 * list the ids, report the supported operations, fill a caller's info record, write one record and
 * return its id, and delete by ids.
 */
using System.Collections.Generic;
using SolveRia_Common_CS.Handlers.Element.Definitions;

namespace SolveRia_Common_CS.Handlers.Element
{
    /// <summary>
    /// Objects placed from SolveRia's data (markers and the like).
    /// </summary>
    public interface IObjectHandler
    {
        void DeleteObjects(IEnumerable<string> ids);
        TElementOperation GetFeatures(TElementType aType);
        /// <summary>
        /// The caller sets info.Header.Id first, and details picks which parts get filled.
        /// </summary>
        void GetObjectInfo(DetailsType details, ref TObjectInfo info);
        IEnumerable<string> ListObjects();
        /// <summary>
        /// ElementHandler.PlaceObjects collects these returned ids, with "" where nothing was
        /// placed.
        /// </summary>
        string SetObjectInfo(DetailsType details, TObjectInfo info);
    }

    public interface ISlabHandler
    {
        void DeleteSlabs(IEnumerable<string> ids);
        TElementOperation GetFeatures(TElementType aType);
        void GetSlabInfo(DetailsType details, ref TSlabInfo info);
        IEnumerable<string> ListSlabs();
        string SetSlabInfo(DetailsType details, TSlabInfo info);
    }

    public interface IRoofHandler
    {
        void DeleteRoofs(IEnumerable<string> ids);
        TElementOperation GetFeatures(TElementType aType);
        void GetRoofInfo(DetailsType details, ref TRoofInfo info);
        IEnumerable<string> ListRoofs();
        string SetRoofInfo(DetailsType details, TRoofInfo info);
    }
}
