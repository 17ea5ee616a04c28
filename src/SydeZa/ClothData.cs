/*
 * Declares plain data holders for a cloth setup: ClothData lists cloth parts and collision sets,
 * each part holds woofs of per-node settings plus part-wide tuning, and each collision set holds
 * named groups of spheres and capsules. Field initializers give the defaults, and every list
 * starts empty rather than null.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

using UnityEngine;


namespace SydeZa{
  /// <summary>
  /// 各ノードにおける近傍ノードのインデックスを行と列の位置で表現する。
  /// </summary>
  public struct RowCol{

    /// <summary>
    /// Locates a neighbor by grid row and column instead of by reference.
    /// </summary>
    public int Row;
    public int Col;

    public RowCol(int r, int c){
      Row = r;
      Col = c;
    }

  }

  public class ClothNodeData{
    public string NodeName;

    public float CollisionReplusion = 0.0f;
    public float CollisionRadius = 0.1f;

    public float StabilitySpring = 4.0f;
    public float StabilitySlack = 0.01f;

    public float BendSpring = 10.0f;

    /// <summary>
    /// Four slots that each start as row 0, column 0, since RowCol is a struct.
    /// </summary>
    public RowCol[] Neighbor = new RowCol[4];

  }

  public class ClothCollisionSphereData{
    public string  Name;
    public Float3 Offset;

    public float Replusion;
    public float Radius;

    public ColiSphere Sphere;

    /// <summary>
    /// Only Sphere is set here; Name stays null and Offset, Replusion and Radius keep their default
    /// values until assigned.
    /// </summary>
    public ClothCollisionSphereData(ColiSphere c){
      Sphere = c;
    }
  }

  public class ClothCollisionCapsuleData{
    public string Name;
    public LaTransform Transform;

    public float Replusion;
    public float Radius;
    public float Length;

    public ColiCapsule Capsule;

    public ClothCollisionCapsuleData(ColiCapsule c){
      // As with the sphere data, only Capsule is set; the other fields keep their default values.
      Capsule = c;
    }

  }

  public class ClothCollisionGroupData{
    public string Name;
    public Float3 Offset;
    public float Radius;

    public System.Collections.Generic.List< ClothCollisionSphereData > Spheres
         = new System.Collections.Generic. List< ClothCollisionSphereData >();

    public System.Collections.Generic.List< ClothCollisionCapsuleData > Capsules
         = new System.Collections.Generic. List< ClothCollisionCapsuleData >();

  }

  public class ClothCollisionData{
    public string Name;
    public System.Collections.Generic.List< ClothCollisionGroupData > Groups
         = new System.Collections.Generic. List< ClothCollisionGroupData >();
  }

  public class ClothWoofData{
    public System.Collections.Generic.List< ClothNodeData > Nodes
         = new System.Collections.Generic.List< ClothNodeData >(); 
  }

  public class ClothPartData{
    public string UseCollision;
    /// <summary>
    /// Defaults that apply to the whole part rather than to single nodes.
    /// </summary>
    public float Spryness = 0.35f;
    public float AirDamper = 0.1f;

    public float TwistSpring = 200.0f;
    public float TwistSlack  = 0.5f;
    
    public System.Collections.Generic.List< ClothWoofData > Woofs 
         = new System.Collections.Generic.List< ClothWoofData >(); 
  }

  public class ClothData{
    
    public System.Collections.Generic.List< ClothPartData > ClothParts 
         = new System.Collections.Generic.List< ClothPartData >();

    public System.Collections.Generic.List< ClothCollisionData > Collisions
         = new System.Collections.Generic.List< ClothCollisionData >();

  }


}
