/*
 * Logs diagnostics for the primary text element of the PC tutorial overview, walking
 * Tutorial_Overview_PC, then Canvas/Content, then TextPrimary. It stops with a log line at the
 * first missing step. For the text it logs the content, font, material, size, color, world scale,
 * active and enabled state between START and END markers.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Synergy.Common.Multiplayer
{
  public static class TestTextIntegrityInTutorial
  {
    internal static void PerformTest()
    {
      Debug.Log("TUTORIALTEXTTEST START");

      //Tutorial  => Tutorial_Overview_PC  => Canvas => Content  => TextPrimary
      var overview = GameObject.Find("Tutorial_Overview_PC");
      if (overview == null)
      {
        Debug.Log("Could not find overview");
        return;
      }
      Debug.Log("Found overview");
      var contnt = overview.transform.Find("Canvas/Content");
      if (contnt == null)
      {
        Debug.Log("Could not find content");
        return;
      }
      Debug.Log("Found content");
      var textP = contnt.Find("TextPrimary");
      if (textP == null)
      {
        Debug.Log("Could not find text");
        return;
      }
      Debug.Log("Found TextP");

      try
      {
        var tmp = textP.GetComponent<TextMeshProUGUI>();
        // A missing component is only logged; the reads that follow then throw, and the catch
        // below reports the exception.
        if (tmp == null)
        {
          Debug.Log("tmp NULL ");
        }
        Debug.Log("Text: " + tmp.text);
        var font = tmp.font;
        if (font != null)
        {
          Debug.Log("font " + font.name);
        }
        else
        {
          Debug.Log("font NULL ");
        }

        // TextMeshProUGUI.material returns the material instance used for rendering, which may
        // differ from the font's shared material.
        var mat = tmp.material;
        if (mat != null)
        {
          Debug.Log("mat " + mat.name);
        }
        else
        {
          Debug.Log("mat NULL");
        }

        Debug.Log("Size " + tmp.fontSize.ToString() + " col " + tmp.color.ToString());

        // lossyScale gives the world-space scale, so scaling inherited from parents such as the
        // canvas is included.
        Debug.Log("Transform scale "
                  + textP.lossyScale.x.ToString() + ","
                  + textP.lossyScale.y.ToString() + ","
                  + textP.lossyScale.z.ToString());
        Debug.Log("textP active " + textP.gameObject.activeInHierarchy.ToString()
                                  + " enabled " + tmp.enabled.ToString());
      }
      catch (Exception e)
      {
        // Any exception from the reads is logged as an error, and the END marker is still written.
        Debug.LogError(e);
      }


      Debug.Log("TUTORIALTEXTTEST END");
    }
  }
}
