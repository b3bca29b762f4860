/*
 * Result rows for nearest-device queries: camera and controller ids, and panel ids with
 * coordinates that may be null.
 */
namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    public class NearestCamera
    {
        public int CameraID { get; set; }
    }

    public class NearestTlc
    {
        public int ControllerID { get; set; }
    }

    public class NearestVms
    {
        public int PanelId { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }
    }
}
