/*
 * An AutoCAD plugin that prints a banner to the active document's command line when loaded, plus
 * an entity jig that drags a block reference together with its attributes. AttUpdate must run
 * before dragging: within the caller's transaction it creates and appends one attribute reference
 * per non-constant attribute definition, recording each definition's position by tag. During the
 * drag, Sampler stores the cursor point and Update moves the block there, re-placing each
 * attribute by transforming its recorded position with the block's current transform.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.AutoCAD.Runtime;
using aApp = Autodesk.AutoCAD.ApplicationServices;
using aEd = Autodesk.AutoCAD.EditorInput;
using aDb = Autodesk.AutoCAD.DatabaseServices;
using aGe = Autodesk.AutoCAD.Geometry;

namespace GridEditor
{
    public class MyPlugin : IExtensionApplication
    {
        void IExtensionApplication.Initialize()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // With no active document, doc and ed are null and the banner is skipped.
            var ed = doc?.Editor;
            ed?.WriteMessage("\nATable Editor 8.0 Copyright 2001 - 2012 Sample Author");
        }
        void IExtensionApplication.Terminate()
        { }
    }

    public class LorlatroJig: aEd.EntityJig
    {

        private Dictionary<string, aGe.Point3d> _attPos;

        private aDb.Transaction _tr;
        /// <summary>
        /// Last sampled insertion point; Sampler compares against it to detect cursor movement.
        /// </summary>
        private aGe.Point3d _blkPos = new aGe.Point3d(0, 0, 0);

        public LorlatroJig(aDb.Transaction tr,  aDb.BlockReference blkRef) : base(blkRef)
        {
            this._blkPos = blkRef.Position;
            this._attPos = new Dictionary<string, aGe.Point3d>();
            _tr = tr;
        }

        public void AttUpdate()
        {
            aDb.BlockReference blkRef = this.Entity as aDb.BlockReference;
            // Clearing first lets repeated calls rebuild the tag map without stale entries.
            _attPos.Clear();
            aDb.BlockTableRecord btr = (aDb.BlockTableRecord)_tr.GetObject(blkRef.BlockTableRecord, aDb.OpenMode.ForRead);

            if (btr.HasAttributeDefinitions)
            {
                foreach (aDb.ObjectId attId in btr)
                {
                    aDb.DBObject attObj = _tr.GetObject(attId, aDb.OpenMode.ForRead);
                    aDb.AttributeDefinition attDef = attObj as aDb.AttributeDefinition;
                    if (attDef != null && attDef.Constant == false)
                    {

                        // Dictionary.Add throws on a duplicate tag, which would stop the loop with
                        // only some attributes appended.
                        _attPos.Add(attDef.Tag, attDef.Position);
                        aDb.AttributeReference attRef = new aDb.AttributeReference();

                        attRef.SetAttributeFromBlock(attDef, blkRef.BlockTransform);
                        // Definition positions are in block space, so BlockTransform maps them to
                        // the reference's world placement.
                        attRef.Position = attDef.Position.TransformBy(blkRef.BlockTransform);
                        attRef.TextString = attDef.TextString;
                        blkRef.AttributeCollection.AppendAttribute(attRef);

                        // Registers the new attribute with the transaction, so committing or
                        // aborting it decides whether the attribute is kept.
                        _tr.AddNewlyCreatedDBObject(attRef, true);
                    }

                }
            }
        }
        protected override aEd.SamplerStatus Sampler(aEd.JigPrompts prompts)
        {

            aEd.JigPromptPointOptions jigOpts = new aEd.JigPromptPointOptions();
            jigOpts.UserInputControls = (aEd.UserInputControls.Accept3dCoordinates
              | aEd.UserInputControls.NoZeroResponseAccepted
              | aEd.UserInputControls.NoNegativeResponseAccepted);
            jigOpts.SetMessageAndKeywords("\nSpecify insertion point or [Style/Properties/Justify/Edit/Ribbon/Recalculate/eXit]: ",
                "Style Properties Justify Edit Ribbon Recalculate eXit");

            aEd.PromptPointResult pr = prompts.AcquirePoint(jigOpts);
            // Keyword, cancel and other non-OK results fall through to OK with the stored position
            // unchanged.
            if (pr.Status == aEd.PromptStatus.OK)
            {
                // Check if the point has changed
                if (this._blkPos == pr.Value)
                    return aEd.SamplerStatus.NoChange;

                _blkPos = pr.Value;
            }
            return aEd.SamplerStatus.OK;
        }

        protected override bool Update()
        {
            try
            {
                aDb.BlockReference blkRef = this.Entity as aDb.BlockReference;
                blkRef.Visible = true;
                blkRef.Position = this._blkPos;

                if (blkRef.AttributeCollection.Count != 0)
                {
                    foreach (aDb.ObjectId attID in blkRef.AttributeCollection)
                    {
                        aDb.DBObject attObj = _tr.GetObject(attID, aDb.OpenMode.ForRead);
                        aDb.AttributeReference attref = attObj as aDb.AttributeReference;

                        if (attref != null)
                        {
                            attref.UpgradeOpen();
                            // Looking up a tag that AttUpdate did not record throws, which the
                            // catch turns into a false result.
                            attref.Position = _attPos[attref.Tag].TransformBy(blkRef.BlockTransform);
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exposes the dragged entity so the caller can use it once the drag ends.
        /// </summary>
        public aDb.Entity GetEntity()
        {
            return this.Entity;
        }
    }
}
