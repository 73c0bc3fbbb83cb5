using UnityEngine;

public class ChildSlime
{
	public static float defXDist;
	public static float defYDist;

	GameObject go;//the object
	public readonly int v;//the vertex number

	float rPart1, rPart2, rPart3;
	float zdelta, zrotation;
	int p2IndexDelta, p3IndexDelta;
	int pright, pbelow;
	bool allow3dRotation, allowStretch;
	Vector3 defLocalScale;

	public ChildSlime(GameObject go, int vertex, int xmax, float scale, bool allow3dRotation, bool allowStretch)
	{
		zdelta = -Random.Range(0f, 0.05f);
		zrotation = allowStretch ? Random.Range(-20f, 20f) : Random.Range(0.0f, 360.0f);
		v = vertex;
		Init(go,vertex,xmax,scale, allow3dRotation, true, allowStretch);
	}

	public ChildSlime(GameObject go, int vertex, int xmax, float scale, bool allow3dRotation, float zdelta, float zrotation)
	{
		this.zdelta = zdelta;
		this.zrotation = zrotation;
		v = vertex;
		Init(go, vertex, xmax, scale, allow3dRotation, false, false);
	}

	private void Init(GameObject go, int vertex, int xmax, float scale, bool allow3dRotation, bool randomizeScale, bool allowStretch)
	{
		this.go=go;
		go.transform.localScale*=scale;
		if (randomizeScale)
			go.transform.localScale *= Random.Range(0.8f, 1f);
		//the child slime needs to move as the vertex moves; it needs to be dependant on the positions of the three vertices in the triangle it is above
		float r1=Random.Range(0.0f,1.0f);
		float r2=Random.Range(0.0f,1.0f);
		// Taking the square root of r1 spreads the points evenly over the triangle; the three
		// weights always sum to 1, e.g. r1=0.25, r2=0.5 gives 0.5, 0.25, 0.25.
		float sr1=Mathf.Sqrt(r1);
		rPart1=1.0f-sr1;
		rPart2=sr1*(1.0f-r2);
		rPart3=sr1*r2;
		// This picks one of the two triangles of the grid cell at v, so v must not sit in the last
		// row or column.
		if (0==Random.Range(0,2)){
			p2IndexDelta=xmax;p3IndexDelta=xmax+1;
		} else {
			p2IndexDelta=1;p3IndexDelta=xmax+1;
		}

		pright = v+1;
		pbelow = v+ xmax;

		this.allow3dRotation = allow3dRotation;
		this.allowStretch = allowStretch;
		// The scale is captured after both scalings, because stretching multiplies against it
		// every frame.
		defLocalScale = go.transform.localScale;
		go.transform.localEulerAngles=new Vector3(0,0,zrotation);
	}

	//verts is the world properties of the basic object, used to calculate our position
	public void Update(Vector3[] verts)
	{
		//get the vertices of the triangle which contains this vertex
		var p1 = v;
		var p2 = v+p2IndexDelta;
		var p3 = v+p3IndexDelta;
		//calculate a point on the triangle weighting the vertices by the random variables
		float x = rPart1 * verts[p1].x + rPart2 * verts[p2].x + rPart3 * verts[p3].x;
		float y = rPart1 * verts[p1].y + rPart2 * verts[p2].y + rPart3 * verts[p3].y;
		// The 0.2 offset and the small negative zdelta keep decorations just in front of the
		// surface and apart from each other.
		float z = rPart1 * verts[p1].z + rPart2 * verts[p2].z + rPart3 * verts[p3].z + zdelta - 0.2f;
		go.transform.position=new Vector3(x,y,z);
		//rotation: let this child slime hang below it's position on the main slime.
		//let the direction of hang be calculated from the positions of vertices 2 and 3 for 3D and the line from v to v1 in 2D
		float xRotation = 0;
		float yRotation = 0;
		if(allow3dRotation)
		{
			var s2slope = verts[p2].z - verts[p1].z;
			var s3slope = verts[p3].z - verts[p1].z;
			xRotation = s2slope * 200.0f;
			yRotation = s3slope * 200.0f;
			xRotation = Mathf.Clamp(xRotation, -20, 20);
			yRotation = Mathf.Clamp(yRotation, -20, 20);
		}

		float zRotation = zrotation;
		// This skips the slope when the two x values are equal, which would otherwise divide by
		// zero.
		if (verts [pright].x != verts [v].x)
			zRotation += Mathf.Clamp ((verts [pright].y - verts [v].y) / (verts [pright].x - verts [v].x) * 20, -20, 20);
		go.transform.localEulerAngles = new Vector3 (xRotation, yRotation, zRotation);

		if (allowStretch) {
			// The ratios compare the current cell size to defXDist and defYDist, so those statics
			// must be set and non-zero before Update runs.
			float xs = Mathf.Clamp ((verts [pright].x - verts [v].x) / defXDist, 0.7f, 1.3f);
			float ys = Mathf.Clamp ((verts [pbelow].y - verts [v].y) / defYDist, 0.7f, 1.3f);
			// Squashing one axis widens the other, e.g. xs=1.3 and ys=1 gives xscale 1.3 and
			// yscale 0.73.
			float xscale = xs * ((1 - ys) * 0.9f + 1);
			float yscale = ys * ((1 - xs) * 0.9f + 1);
			go.transform.localScale = new Vector3 (xscale*defLocalScale.x, yscale*defLocalScale.y, defLocalScale.z);
		}
	}

	public void Destroy()
	{
		GameObject.Destroy(go);
		go=null;
	}
}
