/*
 * Estimates how many bytes loaded content will take in memory: images, textures by format, Unity
 * model hierarchies, PDFs and videos. The model walk visits a transform and all its children,
 * adding mesh sizes from vertex data, texture sizes from the loaded-image formula and animation
 * sizes read from an info component. One set of instance IDs is shared through the recursion so
 * that each mesh and texture is counted once. A PDF with a rendered texture uses the per-format
 * bytes-per-pixel table; a PDF without one, and a video, add fixed amounts to the file length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BelvoTo.ModelImportExport;

namespace BelvoTo.InternalBackend.Memory
{
    public static class FileMemoryCalculator
    {
        /// <summary>
        /// Multiplies the pixel count by 4/3 to cover a mipmap chain, then by bytes per pixel: 4
        /// with alpha, 3 without, and 1 when ktxCompressed is set, whatever hasAlpha says. Example:
        /// 1024x1024 with alpha gives 1048576 * 4 / 3 = 1398101.33, times 4 = 5592405 bytes after
        /// truncation.
        /// </summary>
        public static int CalculateLoadedImageMemoryUsage(int width, int height, bool hasAlpha, bool ktxCompressed = false)
        {
            float pixelMemory = (width * height) * 4f / 3f;
            float channelMul = 1f;
            if (ktxCompressed)
            {
                channelMul = 1f;
            }
            else
            {
                if (hasAlpha)
                {
                    channelMul = 4f;
                }
                else
                {
                    channelMul = 3f;
                }
            }

            int estimateInBytes = (int)(pixelMemory * channelMul);//1.33 for mipmaps, 3 or 4 for colors
            return estimateInBytes;
        }

        /// <summary>
        /// Uses the texture's actual format through BytePerPixel and, unlike the loaded-image
        /// estimate, adds nothing for mipmaps. A 256x256 RGBA32 texture gives 256 * 256 * 4 =
        /// 262144 bytes.
        /// </summary>
        public static int CalculateImageMemoryUsage(Texture2D targetTexture)
        {
            int w = targetTexture.width;
            int h = targetTexture.height;
            float bytesPerPixel = BytePerPixel(targetTexture.format);

            return (int)(w * h * bytesPerPixel);
        }

        /// <summary>
        /// Sums this transform's mesh, textures and animation plus the totals of every child, depth
        /// first. countedAssetIDs is passed down so a mesh or texture shared by several objects is
        /// counted only on its first visit; a caller starting a walk passes null and a fresh set is
        /// made. A null transform yields 0.
        /// </summary>
        public static long CalculateModelMemoryUsageRecursive(Transform transform, bool ktx2Compressed = false,HashSet<int> countedAssetIDs = null)
        {
            if (transform == null)
            {
                return 0;
            }

            bool createdCache = false;
            if (countedAssetIDs == null)
            {
                createdCache = true;
                countedAssetIDs = new HashSet<int>();
            }

            MeshRenderer meshRend = transform.GetComponent<MeshRenderer>();
            MeshFilter meshFilt = transform.GetComponent<MeshFilter>();
            Animation anim = transform.GetComponent<Animation>();

            long meshMemory = 0;
            long textureMemory = 0;
            long animationMemory = 0;

            if (meshFilt != null)
            {
                Mesh mesh = meshFilt.sharedMesh;
                if (mesh != null)
                {
                    if (!countedAssetIDs.Contains(mesh.GetInstanceID()))
                    {
                        countedAssetIDs.Add(mesh.GetInstanceID());
                        meshMemory = CalculateMeshUsage(mesh);
                    }
                }
            }

            animationMemory += EstimateAnimationUsage(anim,countedAssetIDs);

            if (animationMemory > 0)
            {
                Debug.Log("Estimated Animation usage "+animationMemory);
            }

            if (meshRend != null)
            {
                // Null slots are dropped. The same material in two slots is visited twice, but its
                // textures are still counted once because of the ID check below.
                List<Material> distinctUnclonedMaterial = meshRend.sharedMaterials.Where(material => material != null).ToList();
                foreach (Material material in distinctUnclonedMaterial)//shared cause we are interested in what memory it will consume
                {
                    string[] texPropertyNames = material.GetTexturePropertyNames();
                    foreach (string texPropertyName in texPropertyNames)
                    {
                        if (material.HasProperty(texPropertyName))//check that this wasnt a mistake with the propertyname
                        {
                            // Textures that are not Texture2D, such as cubemaps or render
                            // textures, become null here and are not counted.
                            Texture2D tex2d = material.GetTexture(texPropertyName) as Texture2D;

                            if (tex2d != null)
                            {
                                int textureID = tex2d.GetInstanceID();
                                if (!countedAssetIDs.Contains(textureID))
                                {
                                    countedAssetIDs.Add(textureID);
                                    // Any format other than RGB24 is treated as having alpha, so
                                    // it is estimated at 4 bytes per pixel when ktx2Compressed is
                                    // false.
                                    textureMemory += CalculateLoadedImageMemoryUsage(tex2d.width, tex2d.height, tex2d.format != TextureFormat.RGB24, ktx2Compressed);
                                }
                            }
                        }
                    }
                }
            }

            long childrenMemory = 0;
            foreach (Transform child in transform)
            {
                childrenMemory += CalculateModelMemoryUsageRecursive(child, ktx2Compressed, countedAssetIDs);
            }

            return meshMemory + textureMemory + childrenMemory + animationMemory;
        }

        private static long EstimateAnimationUsage(Animation animation, HashSet<int> countedAssetIDs)
        {
            if(animation!=null)
            {
                // Only an MILAREXAnimationInfo on the same object supplies a size. Without it the
                // animation counts as 0.
                MILAREXAnimationInfo info = animation.GetComponent<MILAREXAnimationInfo>();
                if(info!=null)
                    return info.EstimatedAnimationSize;
            }

            return 0;
        }

        /// <summary>
        /// Adds bytes per stored element: 12 for each vertex position and normal (three floats), 8
        /// for each UV channel entry (two floats), 16 per tangent, 4 per triangle index and 64 per
        /// bind pose (a 4x4 float matrix), plus the index count of every submesh. A non-readable
        /// mesh is reported with a warning and counted as 0.
        /// </summary>
        private static long CalculateMeshUsage(Mesh mesh)
        {
            if(!mesh.isReadable)
            {
                Debug.LogWarning($"[FileMemoryCalculator] Mesh \"{mesh.name}\" is not readable and will not be included in memory estimatio",mesh);
                return 0;
            }

            long meshByteEstimate = 0;

            meshByteEstimate += mesh.vertexCount * 12L;
            meshByteEstimate += mesh.triangles.Length * 4L;
            meshByteEstimate += mesh.uv.Length * 8L;
            meshByteEstimate += mesh.normals.Length * 12L;
            meshByteEstimate += mesh.tangents.Length * 16L;
            meshByteEstimate += mesh.bindposes.Length * 4L * 4 * 4;
            //there is more layers of uvs we need to account for
            meshByteEstimate += mesh.uv2.Length * 8L;
            meshByteEstimate += mesh.uv3.Length * 8L;
            meshByteEstimate += mesh.uv4.Length * 8L;
            meshByteEstimate += mesh.uv5.Length * 8L;
            meshByteEstimate += mesh.uv6.Length * 8L;
            meshByteEstimate += mesh.uv7.Length * 8L;
            meshByteEstimate += mesh.uv8.Length * 8L;
            meshByteEstimate += mesh.colors.Length * 8L;
            meshByteEstimate += mesh.colors32.Length * 4L * 8;

            for (int i=0;i<mesh.subMeshCount; i++)
            {
                meshByteEstimate += mesh.GetIndexCount(i)*4L;
            }

            // Doubles the summed total, so a mesh whose only data is 1000 vertex positions comes
            // to 12000 * 2 = 24000 bytes.
            meshByteEstimate += meshByteEstimate;

            return meshByteEstimate;
        }

        /// <summary>
        /// Adds to the file length either a fixed amount, when no rendered texture is passed, or
        /// that texture's size, then doubles the sum. Example: a 1000000-byte file with a 1024x1024
        /// RGBA32 texture gives (1000000 + 4194304) * 2 = 10388608 bytes.
        /// </summary>
        public static long CalculatePDFMemoryUsage(FileInfo fileInfo,Texture2D tex = null)
        {
            long pdfMemEstimate = fileInfo.Length;

            if (tex == null)
            {
                //this is a constant memory usage from a pdf file, its not dependant on the passed file
                pdfMemEstimate += 27053460;
            }
            else
            {
                pdfMemEstimate += CalculateImageMemoryUsage(tex);
            }

            //its all loaded twice
            pdfMemEstimate *= 2;

            return pdfMemEstimate;
        }

        /// <summary>
        /// Returns the file length plus a fixed amount that does not depend on the file; only the
        /// length is read and the file is not opened.
        /// </summary>
        public static long CalculateVideoMemoryUsage(FileInfo fileInfo)
        {
            return fileInfo.Length + 27262976;
        }

        /// <summary>
        /// Rounds up to a power of two by spreading the highest set bit of i - 1 into every lower
        /// bit, then adding one. Example: 100 becomes 99 (1100011), spreads to 127 and returns 128.
        /// An exact power such as 64 is returned as is, and 0 returns 2.
        /// </summary>
        public static int NextPowerOfTwo(int i)
        {
            if(i==0)
            {
                return 2;
            }

            if ((i & (i - 1)) == 0)
                return i;

            i--;
            i |= i >> 1;
            i |= i >> 2;
            i |= i >> 4;
            i |= i >> 8;
            i |= i >> 16;
            i++;

            return i;
        }

        /// <summary>
        /// Maps a texture format to bytes per pixel by looking up its bits per pixel and dividing
        /// by 8. A format not listed falls back to 8 bits, one byte, and logs a message.
        /// </summary>
        public static float BytePerPixel(TextureFormat format)
        {
            float bits = 0;
            switch (format)
            {
                case TextureFormat.PVRTC_RGB2:
                case TextureFormat.PVRTC_RGBA2:
                    bits = 2; //2 bits per pixel
                    break;

                case TextureFormat.PVRTC_RGB4:
                case TextureFormat.PVRTC_RGBA4:
                case TextureFormat.ETC_RGB4:
                case TextureFormat.EAC_R:
                case TextureFormat.EAC_R_SIGNED:
                case TextureFormat.ETC2_RGB:
                case TextureFormat.ETC2_RGBA1:
                case TextureFormat.ETC_RGB4Crunched:
                    bits = 4; //4 bits per pixel
                    break;
                case TextureFormat.Alpha8:
                case TextureFormat.EAC_RG:
                case TextureFormat.EAC_RG_SIGNED:
                case TextureFormat.ETC2_RGBA8:
                case TextureFormat.R8:
                case TextureFormat.ETC2_RGBA8Crunched:
                    bits = 8; //8 bits per pixel
                    break;
                case TextureFormat.ARGB4444:
                case TextureFormat.RGB565:
                case TextureFormat.R16:
                case TextureFormat.RGBA4444:
                case TextureFormat.RHalf:
                case TextureFormat.RG16:
                    bits = 16; //16 bits per pixel
                    break;
                case TextureFormat.RGB24:
                    bits = 24; //24 bits per pixel
                    break;
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                case TextureFormat.RFloat:
                    bits = 32; //32 bits per pixel
                    break;
                case TextureFormat.RGHalf:
                    bits = 32; //32 bits per pixel
                    break;
                case TextureFormat.RGBAHalf:
                    bits = 64; //64 bits per pixel
                    break;
                case TextureFormat.RGFloat:
                    bits = 64; //64 bits per pixel
                    break;
                case TextureFormat.RGBAFloat:
                    bits = 128; //128 bits per pixel
                    break;

                // ASTC stores every block in 128 bits, so bits per pixel is 128 divided by the
                // block's pixel count: 4x4 gives 8, 5x5 gives 5.12 and 12x12 gives about 0.889.
                case TextureFormat.ASTC_4x4:
                case TextureFormat.ASTC_HDR_4x4:
                    bits = 8f;
                    break;
                case TextureFormat.ASTC_5x5:
                case TextureFormat.ASTC_HDR_5x5:
                    bits = 5.12f;
                    break;
                case TextureFormat.ASTC_6x6:
                case TextureFormat.ASTC_HDR_6x6:
                    bits = 3.555555555f;
                    break;
                case TextureFormat.ASTC_8x8:
                case TextureFormat.ASTC_HDR_8x8:
                    bits = 2f;
                    break;
                case TextureFormat.ASTC_10x10:
                case TextureFormat.ASTC_HDR_10x10:
                    bits = 1.28f;
                    break;
                case TextureFormat.ASTC_12x12:
                case TextureFormat.ASTC_HDR_12x12:
                    bits = 0.88888889f;
                    break;
                default:
                    bits = 8f;
                    Debug.Log("Returning default BPP value");
                    break;
            }

            // Example: ASTC_6x6 gives 3.5556 / 8, about 0.444 bytes per pixel.
            return bits / 8;
        }
    }
}
