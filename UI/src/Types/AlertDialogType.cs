/*
 * Alert dialog kinds; its single member covers the image-text embeddings model download.
 */
namespace UI.Types
{
    public enum AlertDialogType 
    {
        ImageTextEmbeddingsModelDownload
    }
}
