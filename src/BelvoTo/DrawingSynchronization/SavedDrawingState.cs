/*
 * Holds a JSON-serializable snapshot of a drawing: each DrawingItem serialized to its own byte
 * array, plus a revision. Serialize builds a snapshot from items and a revision and turns it into
 * JSON bytes. Deserialize reverses that, and GetState decodes the items.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.UnityUtil;

namespace BelvoTo.DrawingSynchronization {
  public class SavedDrawingState {
    public long Revision;
    public List<byte[]> encodedDrawings = new List<byte[]>();

    public void SetState(List<DrawingItem> drawingItems) {
      // Clearing first makes this a full replacement, not an append.
      encodedDrawings.Clear();
      foreach (var drawingItem in drawingItems) {
        encodedDrawings.Add(drawingItem.Serialize());
      }
    }

    public List<DrawingItem> GetState() {
      bool needToSaveAfterInit = false;
      var decodedDrawings = new List<DrawingItem>();
      foreach (var encodedDrawing in encodedDrawings) {
        bool migrated;
        decodedDrawings.Add(DrawingItem.Deserialize(encodedDrawing, out migrated));
        needToSaveAfterInit |= migrated;
      }
      // The revision rises by one however many items migrated; for example, revision 4 with two
      // migrated items becomes 5.
      if (needToSaveAfterInit) {
        SetRevision(Revision + 1);
        Debug.LogWarning("Migrated drawing to version: " + Revision + ". Needs to be saved before taking effect.");
      }
      return decodedDrawings;
    }

    public void SetRevision(long revision) {
      Revision = revision;
    }

    public static SavedDrawingState Deserialize(byte[] bytes) {
      return JsonHelper.FromJsonBytes<SavedDrawingState>(bytes);
    }

    public static byte[] Serialize(List<DrawingItem> drawings, long revision) {
      var savableDrawing = new SavedDrawingState();
      savableDrawing.SetState(drawings);
      savableDrawing.SetRevision(revision);
      return JsonHelper.ToJsonBytes(savableDrawing);
    }
  }
}
