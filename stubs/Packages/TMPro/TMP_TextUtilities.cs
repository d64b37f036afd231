// Stand-in for TextMeshPro's TMPro.TMP_TextUtilities: finds what part of a laid-out text is under a screen point.
using UnityEngine;

namespace TMPro
{
    public static class TMP_TextUtilities
    {
        // The index of the link with a character whose screen box holds the position, or -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            TMP_TextInfo info = text.textInfo;
            for (int l = 0; l < info.linkCount; l++)
            {
                TMP_LinkInfo link = info.linkInfo[l];
                for (int i = link.linkTextfirstCharacterIndex; i < link.linkTextfirstCharacterIndex + link.linkTextLength; i++)
                {
                    TMP_CharacterInfo c = info.characterInfo[i];
                    Vector2 bl = RectTransformUtility.WorldToScreenPoint(camera, text.transform.TransformPoint(c.bottomLeft));
                    Vector2 tr = RectTransformUtility.WorldToScreenPoint(camera, text.transform.TransformPoint(c.topRight));
                    if (position.x >= Mathf.Min(bl.x, tr.x) && position.x <= Mathf.Max(bl.x, tr.x)
                        && position.y >= Mathf.Min(bl.y, tr.y) && position.y <= Mathf.Max(bl.y, tr.y))
                        return l;
                }
            }
            return -1;
        }
    }
}
