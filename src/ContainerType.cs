namespace CommonLib
{
    // Numbered from 1, so that the default, 0, means no known container.
    public enum ContainerType
    {
        CONTAINER_TYPE_3GP = 1,
        CONTAINER_TYPE_MP4,
        CONTAINER_TYPE_WEBM
    }
}
