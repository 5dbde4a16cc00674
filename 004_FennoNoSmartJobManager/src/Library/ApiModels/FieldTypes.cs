/*
 * Form field kinds, each pinned to an explicit numeric code from 500 to 506.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public enum FieldTypes
    {
        Text = 500,
        List = 501,
        Check = 502,
        Dataset = 503,
        Button = 504,
        Hidden = 505,
        MultiSelect = 506
    }
}
