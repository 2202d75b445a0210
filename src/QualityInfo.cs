/*
 * One variant of a video: its address, quality label, container and byte size.
 */
namespace CommonLib
{
    public class QualityInfo
    {
        public string MediaUrl { get; set; }
        public string QualityType { get; set; }
        public ContainerType ContainetType { get; set; }
        public int FileSize { get; set; }
    }
}
