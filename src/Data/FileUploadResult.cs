/*
 * Plain container of three nullable strings with no behavior.
 */
namespace Welrodex.Lib.Data
{
    public class FileUploadResult
    {
        public string? cid { get; set; }
        public string? name { get; set; }
        public string? message { get; set; }
    }

}
