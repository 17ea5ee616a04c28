/*
 * Builds a C3DNnb from character data given as either an XmlNode tree or an XmlTreeBinary.Node
 * tree, with a parallel overload of each reader for the two forms. Load scans the root's children
 * for Nnb elements that carry NameListFormat. It creates a fresh C3DNnb for each one, so only the
 * last is returned, and null is returned when none qualifies. Bone children become a GameObject
 * hierarchy under parent, BoneGroup children become a recursive name-list tree, and the matrix and
 * extra-map children fill name-keyed maps. The XmlNode path parses attribute text, while the
 * binary path casts values that already carry their types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using UnityEngine;

namespace SydeZa
{
  //========================================================

  public class NnbFile
  {
    //--------------------------------------------
    // ボーングループの読み込み
    //--------------------------------------------
    public C3DBoneGroup ReadBoneGroup( XmlNode node )
    {
      // Recursively mirrors the element tree: SrcName and DestName children each append their text
      // to the matching list, nested BoneGroup children become child groups, and any other element
      // is ignored.
      C3DBoneGroup bonegroup = new C3DBoneGroup ();

      foreach (XmlNode bonegroup_node in node.ChildNodes)
      {
          String name = bonegroup_node.Name;
          if( name == "SrcName" )
          {
              bonegroup.SrcNameList.Add( bonegroup_node.InnerText );

          }else if( name == "DestName" ){

              bonegroup.DstNameList.Add( bonegroup_node.InnerText );

          }else if( name == "BoneGroup" ){

              bonegroup.AddChild(
                ReadBoneGroup ( bonegroup_node ) );

          }
      }
      return bonegroup;
    }

    /// <summary>
    /// Binary counterpart of the reader above: names arrive as whole string arrays under the plural
    /// SrcNames and DestNames, not as one element per name.
    /// </summary>
    public C3DBoneGroup ReadBoneGroup( XmlTreeBinary.Node node )
    {
      C3DBoneGroup bonegroup = new C3DBoneGroup ();

      foreach (XmlTreeBinary.Node bonegroup_node in node.ChildNodes)
      {
        String name = bonegroup_node.Name;
        if( name == "SrcNames" )
        {
          bonegroup.SrcNameList.AddRange(bonegroup_node.Value as String[]);
          

        }else if( name == "DestNames" ){

          bonegroup.DstNameList.AddRange(bonegroup_node.Value as String[]);

        }else if( name == "BoneGroup" ){

          bonegroup.AddChild(
            ReadBoneGroup ( bonegroup_node ) );

        }
      }
      return bonegroup;
    }

    /// <summary>
    /// Fills the matrix in column-major order, with index%4 as the row and index/4 as the column.
    /// For example, the fifth number (index 4) lands at row 0, column 1. Tokens that fail to parse,
    /// such as the empty ones left by doubled spaces, are skipped without advancing the index.
    /// Entries that receive no value keep their identity values, and a 17th value would address
    /// column 4, which lies outside the matrix.
    /// </summary>
    private Matrix4x4 ReadMatrix( string str )
    {
      string[] list = str.Split(' ');

      int index = 0;
      Matrix4x4 m = Matrix4x4.identity;

      foreach( string tmp in list )
      {
        float tval;
        if( float.TryParse( tmp , NumberStyles.Float | NumberStyles.AllowThousands , CultureInfo.InvariantCulture , out tval ) ){

          m[index%4,index/4] = tval;
          index ++;
        }
      }      

      return m;
    }


    //-----------------------------------------------
    // 移動回転の読み込み
    //-----------------------------------------------
     public static Vector3 ReadScaling( XmlNode c )
     {
         // All three components are overwritten, so the starting value of one is irrelevant. A
         // missing X, Y or Z attribute makes the .Value access throw. Invariant culture keeps '.'
         // as the decimal separator whatever the machine locale is.
         Vector3 ang = Vector3.one;
         ang.x = float.Parse( c.Attributes["X"].Value , CultureInfo.InvariantCulture );
         ang.y = float.Parse( c.Attributes["Y"].Value , CultureInfo.InvariantCulture );
         ang.z = float.Parse( c.Attributes["Z"].Value , CultureInfo.InvariantCulture );
         return ang;
     }

     /// <summary>
     /// Treats X, Y and Z as Euler angles in degrees. The product applies X about right first, then
     /// Y about up, then Z about forward. With isConvertHand, negating z and w gives the same
     /// rotation as negating x and y, which mirrors it across the Z axis. For example, 90° about X,
     /// (0.707,0,0,0.707), becomes (0.707,0,0,-0.707), which is -90° about X.
     /// </summary>
     public static Quaternion ReadRotation( XmlNode c , bool isConvertHand )
     {
         Vector3 ang = Vector3.one;
         ang.x = float.Parse( c.Attributes["X"].Value , CultureInfo.InvariantCulture );
         ang.y = float.Parse( c.Attributes["Y"].Value , CultureInfo.InvariantCulture );
         ang.z = float.Parse( c.Attributes["Z"].Value , CultureInfo.InvariantCulture );
         Quaternion qua
             = Quaternion.AngleAxis( ang.z , Vector3.forward)
             * Quaternion.AngleAxis( ang.y , Vector3.up )
             * Quaternion.AngleAxis( ang.x , Vector3.right );
           if(isConvertHand) {
             qua.z = - qua.z;
             qua.w = - qua.w;
           }
         return qua;

     }

     /// <summary>
     /// Negating Z here matches the Z mirror that ReadRotation applies, so positions and
     /// orientations converted together stay consistent.
     /// </summary>
     public static Vector3 ReadTranslation( XmlNode c , bool isConvertHand )
     {
         Vector3 ang = Vector3.one;
         ang.x = float.Parse( c.Attributes["X"].Value , CultureInfo.InvariantCulture );
         ang.y = float.Parse( c.Attributes["Y"].Value , CultureInfo.InvariantCulture );
         if (isConvertHand)
           ang.z = - float.Parse( c.Attributes["Z"].Value , CultureInfo.InvariantCulture );
         else
           ang.z = float.Parse( c.Attributes["Z"].Value , CultureInfo.InvariantCulture );
        return ang;
     }

    //---------------------------------------------
    // 移動回転の読み込み
    //---------------------------------------------
    public static Vector3 ReadScaling( XmlTreeBinary.Node c )
    {
      // Binary nodes already hold a Float3, so nothing is parsed, but a value of any other type
      // makes the cast throw.
      Vector3 ang = ((Float3)c.Value).vector3;
      return ang;
    }

    /// <summary>
    /// Uses the same Euler order and handedness flip as the XmlNode overload, starting from the
    /// stored Float3.
    /// </summary>
    public static Quaternion ReadRotation( XmlTreeBinary.Node c , bool isConvertHand )
    {
      Vector3 ang = ((Float3)c.Value).vector3;

      Quaternion qua
          = Quaternion.AngleAxis( ang.z , Vector3.forward)
          * Quaternion.AngleAxis( ang.y , Vector3.up )
          * Quaternion.AngleAxis( ang.x , Vector3.right );
        if(isConvertHand) {
          qua.z = - qua.z;
          qua.w = - qua.w;
        }
      return qua;

    }

    /// <summary>
    /// Flips only Z under isConvertHand, matching the rotation overload above.
    /// </summary>
    public static Vector3 ReadTranslation( XmlTreeBinary.Node c , bool isConvertHand )
    {
      Vector3 ang = ((Float3)c.Value).vector3;
      if (isConvertHand)
        ang.z = - ang.z;

     return ang;
    }



    //---------------------------------------------
    // バインドポーズの読み込み
    // 再帰処理
    //---------------------------------------------
    static private void ReadBone( XmlNode node , GameObject parent)
    {
        // Creates one GameObject per Bone element, named by its name attribute and parented to the
        // caller's object. It sets the local transform from Scaling, Rotation and Translation with
        // handedness conversion always on, then recurses into nested Bone elements so the
        // hierarchy is reproduced. IsAngleLimitFixedXYZ and unknown children are ignored.
        GameObject obj = new GameObject ( node.Attributes["name"].Value );
        obj.transform.parent = parent.transform;

        //-------------------------
        // ローカル関係の変換行列

        //-------------------------

        foreach (XmlNode bone_c in node.ChildNodes)
        {
          String name = bone_c.Name;

          if( name == "Scaling" )
          {
              obj.transform.localScale = ReadScaling( bone_c );

          } else if( name == "Rotation" ){


              obj.transform.localRotation = ReadRotation( bone_c , true );


          } else if( name == "Translation" ){

              obj.transform.localPosition = ReadTranslation( bone_c , true );

          } else if( name == "IsAngleLimitFixedXYZ" ){


          }
          // 子
          else if( name == "Bone" ){

              ReadBone ( bone_c , obj );
          }
        }

    }

    /// <summary>
    /// Unlike the XmlNode variant, this one writes nothing into the Transform. It adds a C3DNode
    /// component and stores the raw Float3 values, unconverted, as both the initial and the local
    /// values. UUID and IsRelativeScale are optional, but an IsRelativeScale value must be text
    /// bool.Parse accepts ("true" or "false" in any case), or it throws.
    /// </summary>
    static private void ReadBone( XmlTreeBinary.Node node , GameObject parent)
    {
      GameObject obj = new GameObject (node.Attributes["name"].Value);
      C3DNode nnode = obj.AddComponent<C3DNode>();

      XmlTreeBinary.Attribute a = node.Attributes["UUID"];
      if(a != null)
        nnode.UUID = a.Value;

      XmlTreeBinary.Attribute isRelativeScale_attribute = node.Attributes["IsRelativeScale"];
      if(isRelativeScale_attribute != null)
        nnode.IsRelativeScale = bool.Parse(isRelativeScale_attribute.Value);


      obj.transform.parent = parent.transform;
      //-------------------------
      // ローカル関係の変換行列

      //-------------------------

      foreach (XmlTreeBinary.Node bone_c in node.ChildNodes)
      {
        String name = bone_c.Name;

        if (name == "Scaling")
        {
          nnode.InitialScaling = (Float3)bone_c.Value;
          nnode.LocalScaling = (Float3)bone_c.Value;
        }
        else if (name == "Rotation")
        {
          nnode.InitialRotation = (Float3)bone_c.Value;
          nnode.LocalRotation = (Float3)bone_c.Value;

        }
        else if (name == "Translation")
        {
          nnode.InitialTranslation = (Float3)bone_c.Value;
          nnode.LocalTranslation = (Float3)bone_c.Value;
        }
        else if (name == "IsAngleLimitFixedXYZ")
        {


        }
        // 子
        else if (name == "Bone")
        {
          ReadBone(bone_c, obj);
        }
      }

    }


    /// <summary>
    /// Each qualifying Nnb element replaces nnb, so the bone groups and maps of earlier elements
    /// are dropped from the result. The GameObjects already built under parent for those elements
    /// remain in the scene.
    /// </summary>
    public C3DNnb Load( 
        XmlNode nodeCharRoot , 
        GameObject parent )
    {
        C3DNnb nnb = null;
        int list_format = 0;
        C3DBoneGroup bonegroup = null;

        foreach (XmlNode nodeRoot in nodeCharRoot.ChildNodes)
        {
            if (nodeRoot.Name != "Nnb") continue;

            XmlAttribute attNameListFormat = nodeRoot.Attributes["NameListFormat"];
            // An Nnb element without NameListFormat is skipped entirely, including its bones.
            if (attNameListFormat == null) continue;
            
              nnb = new C3DNnb();
              // A non-integer value here throws FormatException. The parsed number is passed to
              // every SetBoneGroup call made for this element.
              list_format = int.Parse(nodeRoot.Attributes["NameListFormat"].Value);

              foreach (XmlNode n in nodeRoot.ChildNodes)
              {
                  String name = n.Name;

                  //------------------------
                  // バインドポーズ
                  //------------------------
                  if (name == "Bone")
                  {
                      // Each top-level Bone child gets its own "nnb" container, so several such
                      // children produce sibling containers under parent.
                      GameObject obj = new GameObject("nnb");
                      obj.transform.parent = parent.transform;

                      ReadBone(n, obj);

                  }
                  //-----------------------
                  // ボーングループ
                  //-----------------------
                  else if (name == "BoneGroup")
                  {
                      bonegroup = ReadBoneGroup(n);

                      nnb.SetBoneGroup(bonegroup, list_format );
                  }
                  //-----------------------
                  //名前のマトリックス
                  //-----------------------
                  else if (name == "SrcNameMatrix")
                  {

                      String node_name = n.Attributes["Name"].Value;
                      // The element text is parsed by ReadMatrix, then converted to Matrix44 for
                      // storage.
                      Matrix4x4 m = ReadMatrix(n.InnerText);

                      nnb.GetSrcMap().Add(node_name, (Matrix44)m);


                  }
                  else if (name == "DstNameMatrix")
                  {

                      String node_name = n.Attributes["Name"].Value;
                      Matrix4x4 m = ReadMatrix(n.InnerText);

                      nnb.GetDstMap().Add(node_name, (Matrix44)m);

                  }
                  else if (name == "DNodeSNodeMapExtra")
                  {

                      String src = n.Attributes["Src"].Value;
                      String dst = n.Attributes["Dst"].Value;

                      // Src names the key and Dst the value.
                      nnb.DNodeSNodeMapExtraNames[src] = dst;

                  }

              }
        }
        return nnb;
      
    }

    //----------------------------------------
    public C3DNnb Load(
        XmlTreeBinary.Node nodeCharRoot,
        GameObject parent)
    {
      // Follows the same dispatch as the XmlNode overload. The differences are that matrices
      // arrive already as Matrix44 values and that bone transforms go unconverted into C3DNode
      // components.
      C3DNnb nnb = null;
      int list_format = 0;
      C3DBoneGroup bonegroup = null;

      foreach (XmlTreeBinary.Node nodeRoot in nodeCharRoot.ChildNodes)
      {
        if (nodeRoot.Name != "Nnb") continue;

        XmlTreeBinary.Attribute attNameListFormat = nodeRoot.Attributes["NameListFormat"];
        // As in the XmlNode overload, an Nnb element without NameListFormat contributes nothing.
        if (attNameListFormat == null) continue;

        nnb = new C3DNnb();
        list_format = int.Parse(nodeRoot.Attributes["NameListFormat"].Value);

        foreach (XmlTreeBinary.Node n in nodeRoot.ChildNodes)
        {
          String name = n.Name;

          //------------------------
          // バインドポーズ
          //------------------------
          if (name == "Bone")
          {
            GameObject obj = new GameObject("nnb");
            obj.transform.parent = parent.transform;

            ReadBone(n, obj);

          }
          //-----------------------
          // ボーングループ
          //-----------------------
          else if (name == "BoneGroup")
          {
            bonegroup = ReadBoneGroup(n);
            nnb.SetBoneGroup(bonegroup, list_format);
          }
          //-----------------------
          //名前のマトリックス
          //-----------------------
          else if (name == "SrcNameMatrix")
          {

            String node_name = n.Attributes["Name"].Value;
            // The node value must already be a Matrix44, or this cast throws.
            Matrix44 m = (Matrix44)n.Value;

            nnb.GetSrcMap().Add(node_name, m);


          }
          else if (name == "DstNameMatrix")
          {

            String node_name = n.Attributes["Name"].Value;
            Matrix44 m = (Matrix44)n.Value;

            nnb.GetDstMap().Add(node_name, m);

          }
          else if (name == "DNodeSNodeMapExtra")
          {
            // As in the XmlNode path, Src supplies the key and Dst the value.
            String src = n.Attributes["Src"].Value;
            String dst = n.Attributes["Dst"].Value;

            nnb.DNodeSNodeMapExtraNames[src] = dst;

          }

        }
      }
      return nnb;

    }

  }

}
