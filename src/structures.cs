namespace RevitModelingHost
{
    public enum AutoFillType
    {
        Invalid,        //invalid index
        ExactMatch,
        TotallyContainMatch, //part name fully contained in revit family/type name
        /// <summary>
        /// Set to 4, so no member has the value 3.
        /// </summary>
        PartiallyContainMatch = 4,  //part name or revit name is partially contained
    }
    public enum StoredRowInfo
    {
        PnPID,
        IsIgnored,
        ElmentIds
    }
}
