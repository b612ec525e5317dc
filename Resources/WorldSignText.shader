// Blank placeholder: the engine stand-in draws nothing.
Shader "Brickwork/WorldSignText" { SubShader { Pass { } } }
