// Blank placeholder: the engine stand-in draws nothing.
Shader "Brickwork/SoilPreview" { SubShader { Pass { } } }
