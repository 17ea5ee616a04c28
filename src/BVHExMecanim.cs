/*
 * Declares a BVHBase subclass that adds no members of its own.
 */
using UnityEngine;

public class BVHExMecanim : BVHBase
{

	
	
}
