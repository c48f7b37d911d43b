namespace SymeBex.Enums
{
    /// <summary>
    /// File systems of a Rayfin's SD card, named as the camera's mount reports them.
    /// </summary>
    public enum RayfinExternalStorageType
    {
        /// <summary>
        /// ext4, the file system that ROM updates need.
        /// </summary>
        Ext4,

        /// <summary>
        /// FAT.
        /// </summary>
        Vfat
    }
}
