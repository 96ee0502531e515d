/*
 * Holds the P&ID table id, display name and class image text for one object mapping entry. Both
 * constructors leave all three properties non-null, using empty strings where nothing is given.
 */
namespace RevitModelingHost.ViewModels
{
    public class ObjectMappingPnIdInfo
    {
        public string PnIDTableId { get; set; }
        public string PnIDDisplayName { get; set; }
        public string PnIDClassImage { get; set; }
        public ObjectMappingPnIdInfo(string pnIDTableId, string pnIDDisplayName, string pnIDClassImage=null)
        {
            PnIDTableId = pnIDTableId;
            PnIDDisplayName = pnIDDisplayName;
            PnIDClassImage = pnIDClassImage;

            // A null or omitted image argument becomes an empty string.
            if(PnIDClassImage == null)
            {
                PnIDClassImage = string.Empty;
            }
        }

        public ObjectMappingPnIdInfo()
        {
            PnIDTableId = string.Empty;
            PnIDDisplayName = string.Empty;
            PnIDClassImage = string.Empty;
            
        }

        
    }
}
