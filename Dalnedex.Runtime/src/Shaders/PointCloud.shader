// Placeholder for the point-cloud shader (the real art is not part of this checkout): declares the
// properties the appearance and streamer set, and draws the points in their vertex colours.
Shader "Dalnedex/PointCloud"
{
    Properties
    {
        _Appearance ("Appearance", Int) = 6
        _Colors ("Colors", Int) = 1
        _SplatSize ("Splat Size", Float) = 0.5
        _MinDepthSplatSize ("Min Depth Splat Size", Int) = 2
        _GradientSize ("Gradient Size", Float) = 10
        _GradientTex ("Gradient", 2D) = "white" {}
        _UniformColor ("Uniform Color", Color) = (1, 1, 1, 1)
        _OrientSplatToCamera ("Orient Splat To Camera", Int) = 0
        _PostProcess ("Post Process", Int) = 0
        _EdlRadius ("EDL Radius", Float) = 1.4
        _EdlMagnitude ("EDL Magnitude", Float) = 100
        _Extend ("Octree Extend", Float) = 1
        _orthographic ("Orthographic", Int) = 0
        _BoxOrigin ("Box Origin", Vector) = (0, 0, 0, 0)
        _BoxTop ("Box Top", Vector) = (0, 0, 0, 0)
        _selectionColorIn ("Selection Color In", Color) = (1, 1, 1, 1)
        _selectionColorOut ("Selection Color Out", Color) = (1, 1, 1, 1)
    }
    SubShader
    {
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"
            struct v2f { float4 pos : SV_POSITION; fixed4 color : COLOR; };
            v2f vert(appdata_full v) { v2f o; o.pos = UnityObjectToClipPos(v.vertex); o.color = v.color; return o; }
            fixed4 frag(v2f i) : SV_Target { return i.color; }
            ENDCG
        }
    }
}
