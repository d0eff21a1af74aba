/*
 * Exposes two AutoLISP functions that reduce their arguments to one double. sum adds every number
 * it finds: integers, reals, the coordinates of 2D and 3D points, and text that parses as a
 * number. sumproduct first groups the arguments into rows, then multiplies the rows column by
 * column and adds those products. It rejects rows of unequal length. Both return 0.0 when called
 * with no arguments.
 */
using System;
using System.Collections;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
 
namespace GalteNix
{
  public class MyCommands
  {
    [LispFunction("sum", "sum")]
    public double sum(ResultBuffer args)
    {
      // Argument types not handled by the switch below are ignored and leave the total unchanged.
      double result = 0.0;
      if (args != null)
      {
        TypedValue[] values = args.AsArray();
        foreach (TypedValue value in values)
        {
          switch (value.TypeCode)
          {
            case (int)LispDataType.Int16:
            case (int)LispDataType.Int32:
            case (int)LispDataType.Double:
              result += Convert.ToDouble(value.Value);
              break;
            // A point adds all of its coordinates, so a 2D point (1,2) adds 3.
            case (int)LispDataType.Point2d:
              Point2d point2dValue = (Point2d)value.Value;
              result += point2dValue.X;
              result += point2dValue.Y;
              break;
            case (int)LispDataType.Text:
              {
                // Text is parsed first with a comma as the decimal separator, then with a period,
                // so both "2,5" and "2.5" add 2.5. Text that fails both attempts adds nothing.
                double d = 0.0;
                NumberFormatInfo fi = new NumberFormatInfo();
                fi.NumberDecimalSeparator = ",";
                if (!double.TryParse(value.Value.ToString(), NumberStyles.Float, fi, out d))
                {
                  fi.NumberDecimalSeparator = ".";
                  if (double.TryParse(value.Value.ToString(), NumberStyles.Float, fi, out d))
                  {
                    result += d;
                  }
                }
                else
                {
                  result += d;
                }
              }
              break;
            case (int)LispDataType.Point3d:
              Point3d point3dValue = (Point3d)value.Value;
              result += point3dValue.X;
              result += point3dValue.Y;
              result += point3dValue.Z;
              break;
          }
        }
 
      }
      return result;
    }
	
	[LispFunction("sumproduct", "sumproduct")]
	public double sumproduct( ResultBuffer args )
    {
        double result = 0.0;
        if( args != null )
        {
            TypedValue[] values = args.AsArray();
            // arr holds one ArrayList per row, and row points at the row being filled. Every value
            // added is a double, which the (double) casts further down rely on.
            ArrayList arr = new ArrayList();
            ArrayList row = arr;
            // isList is true between ListBegin and ListEnd. While it is true, values go into the
            // list's row instead of each getting a row of its own.
            bool isList = false;
            foreach( TypedValue value in values )
            {
                switch( value.TypeCode )
                {
                    // Angles, object ids, selection sets and orientations are skipped and create
                    // no row.
                    case ( int )LispDataType.Angle:
                        continue;
                    case ( int )LispDataType.ObjectId:
                        continue;
                    case ( int )LispDataType.SelectionSet:
                        continue;
                    case ( int )LispDataType.Orientation:
                        continue;
                    // Each quoted list becomes one row, so '(1 2 3) produces the row [1,2,3].
                    case (int) LispDataType.ListBegin:
                        isList = true;
                        int index = arr.Add( new ArrayList() );
                        row = ( ( ArrayList ) arr[index] );
                        continue;
                    case (int) LispDataType.ListEnd:
                        isList = false;
                        continue;
                    case ( int )LispDataType.Int16:
                    case ( int )LispDataType.Int32:
                    case ( int )LispDataType.Double:
                        // A bare number outside a list gets its own row, so (sumproduct 2 3)
                        // yields the rows [2] and [3].
                        if( !isList )
                          {
                            index = arr.Add( new ArrayList() );
                            row = ( ( ArrayList ) arr[index] );
                          }
                        row.Add( Convert.ToDouble( value.Value ) );
                        break;
                    case ( int )LispDataType.Point2d:
                        if( !isList )
                          {
                            index = arr.Add( new ArrayList() );
                            row = ( ( ArrayList ) arr[index] );
                          }
                        var point2dValue = ( Point2d )value.Value;
                        row.Add( point2dValue.X );
                        row.Add( point2dValue.Y );
                        break;
                    case ( int )LispDataType.Text:
                        double d = 0.0;
                        var fi = new NumberFormatInfo();
                        fi.NumberDecimalSeparator = ",";
                        if( !double.TryParse( value.Value.ToString(), NumberStyles.Float, fi, out d ) )
                          {
                            fi.NumberDecimalSeparator = ".";
                            if( !double.TryParse( value.Value.ToString(), NumberStyles.Float, fi, out d ) )
                              {
                                // Text that parses with neither separator is skipped before any
                                // row is created, so it does not add an empty row.
                                continue;
                              }
                          }
                        if( !isList )
                          {
                            index = arr.Add( new ArrayList() );
                            row = ( ( ArrayList ) arr[index] );
                          }
                        row.Add( d );
                        break;
                    case ( int )LispDataType.Point3d:
                        if( !isList )
                          {
                            index = arr.Add( new ArrayList() );
                            row = ( ( ArrayList ) arr[index] );
                          }
                        var point3dValue = ( Point3d )value.Value;
                        row.Add( point3dValue.X );
                        row.Add( point3dValue.Y );
                        row.Add( point3dValue.Z );
                        break;
                }
            }
            
            // Every row must have the same count as the first row. On a mismatch a message is
            // printed and 0.0 is returned, because result has not been changed yet.
            int rowCount = 0;
            bool first = true;
            foreach( ArrayList bufList in arr )
              {
                if( first )
                  {
                    rowCount = bufList.Count;
                    first = false;
                  }
                else
                    if( rowCount != bufList.Count)
                      {
                       Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                       Editor ed = doc.Editor;
                       ed.WriteMessage("\nRanges of values is invalid.");
                       return result;
                      }
              }
            
            // arr is empty when every argument was skipped, which leaves the result at 0.0.
            if( arr.Count == 0 )
                return result;
            row = ( ArrayList ) arr[0];
            // Because all rows now have equal length, the first row's count gives the column
            // count.
            int columnsCount = row.Count;
            for(int j = 0; j < columnsCount; j++)
            {
                // Each column's product starts from the first row's value and is multiplied by the
                // value in every later row. For '(1 2 3) and '(4 5 6) this gives 1*4 + 2*5 + 3*6 =
                // 32.
                double s = 0.0;
                first = true;
                foreach( ArrayList bufList in arr )
                {
                    if( first )
                      {
                        s = ( double )bufList[j];
                        first = false;
                      }
                    else
                      {
                        s *= ( double )bufList[j];
                      }
                }
                result += s;
            }
        }
        return result;
    }
 
  }
}
