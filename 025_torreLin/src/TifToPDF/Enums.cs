/*
 * Declares option enums for converting TIFF images to PDF: compression, color space, sample
 * conversion and transcoding. Most members are single-bit values, so they can be combined with
 * bitwise OR and tested with AND. The zero value of each enum means none, nothing or unknown.
 */
namespace _torreLin.TifToPDF;

internal enum t2p_compress_t { T2P_COMPRESS_NONE = 0x0, T2P_COMPRESS_G4 = 0x1, T2P_COMPRESS_JPEG = 0x2, T2P_COMPRESS_ZIP = 0x4 }
internal enum t2p_cs_t { T2P_CS_UNKNOWN = 0x0, T2P_CS_BILEVEL = 0x1, T2P_CS_GRAY = 0x2, T2P_CS_RGB = 0x4, T2P_CS_CMYK = 0x8, T2P_CS_LAB = 0x10, T2P_CS_PALETTE = 0x1000, T2P_CS_CALGRAY = 0x20, T2P_CS_CALRGB = 0x40, T2P_CS_ICCBASED = 0x80 }
internal enum t2p_sample_t { T2P_SAMPLE_NOTHING = 0x0, T2P_SAMPLE_ABGR_TO_RGB = 0x1, T2P_SAMPLE_RGBA_TO_RGB = 0x2, T2P_SAMPLE_RGBAA_TO_RGB = 0x4, T2P_SAMPLE_YCBCR_TO_RGB = 0x8, T2P_SAMPLE_YCBCR_TO_LAB = 0x10, T2P_SAMPLE_REALIZE_PALETTE = 0x20, T2P_SAMPLE_SIGNED_TO_UNSIGNED = 0x40, T2P_SAMPLE_LAB_SIGNED_TO_UNSIGNED = 0x40, T2P_SAMPLE_PLANAR_SEPARATE_TO_CONTIG = 0x100 }
internal enum t2p_transcode_t { T2P_TRANSCODE_UNKNOWN = 0x0, T2P_TRANSCODE_RAW = 0x1, T2P_TRANSCODE_ENCODE = 0x2 }
