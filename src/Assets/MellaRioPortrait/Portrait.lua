-- Draws the character panels that the IxdaRo launcher finds in screenshots. /portrait shows a
-- centred square with red and green marks and takes a screenshot; once after each login a quiet
-- panel with near-gray marks is captured the same way and remembered in ToFPortraitCaptures as
-- "id:unixtime:x:y:width:height", the rectangle in 1/100000 of the screen from its top left.
-- Marks: 48 equal cells across the panel, most significant bit first, 16 bits of the signature
-- and then 32 bits of the character's id.

local function CharacterId()
  local low = (UnitGUID("player") or ""):match("%-(%x+)$")
  return low and tonumber(low, 16) % 4294967296 or 0
end

local function Panel(strata)
  local frame = CreateFrame("Frame", nil, UIParent)
  frame:SetFrameStrata(strata)
  frame:Hide()
  local back = frame:CreateTexture(nil, "BACKGROUND")
  back:SetAllPoints()
  back:SetColorTexture(0, 0, 0, 1)
  frame.model = CreateFrame("PlayerModel", nil, frame)
  frame.marks = {}
  for bit = 1, 48 do
    frame.marks[bit] = frame:CreateTexture(nil, "OVERLAY")
  end
  return frame
end

-- Sizes the panel, places the model below `modelTop` (and `inset` from the other sides), paints
-- the marks from `markTop` down `markHeight`, and shows it.
local function Show(frame, width, height, markTop, markHeight, modelTop, inset, signature, one, zero)
  local id = CharacterId()
  frame:SetSize(width, height)
  frame.model:ClearAllPoints()
  frame.model:SetPoint("TOPLEFT", frame, "TOPLEFT", inset, -modelTop)
  frame.model:SetPoint("BOTTOMRIGHT", frame, "BOTTOMRIGHT", -inset, inset)
  frame.model:SetUnit("player")
  for bit = 1, 48 do
    local value = bit <= 16 and math.floor(signature / 2 ^ (16 - bit)) % 2 or math.floor(id / 2 ^ (48 - bit)) % 2
    local color = value == 1 and one or zero
    local mark = frame.marks[bit]
    mark:ClearAllPoints()
    mark:SetPoint("TOPLEFT", frame, "TOPLEFT", (bit - 1) * width / 48, -markTop)
    mark:SetSize(width / 48, markHeight)
    mark:SetColorTexture(color[1], color[2], color[3], 1)
  end
  frame:Show()
  return id
end

local portrait = Panel("FULLSCREEN_DIALOG")
portrait:SetPoint("CENTER")
local quiet = Panel("BACKGROUND")
quiet:SetPoint("BOTTOMLEFT")
local pending, record

local function Capture(frame, entry)
  C_Timer.After(1, function()
    pending, record = frame, entry
    Screenshot()
  end)
end

local events = CreateFrame("Frame")
events:RegisterEvent("ADDON_LOADED")
events:RegisterEvent("PLAYER_ENTERING_WORLD")
events:RegisterEvent("SCREENSHOT_SUCCEEDED")
events:RegisterEvent("SCREENSHOT_FAILED")
events:SetScript("OnEvent", function(_, event, first)
  if event == "ADDON_LOADED" and first == "MellaRioPortrait" then
    ToFPortraitCaptures = ToFPortraitCaptures or {}
  elseif event == "PLAYER_ENTERING_WORLD" and first then
    local screenWidth, screenHeight = UIParent:GetWidth(), UIParent:GetHeight()
    local width, height = screenWidth * 0.2, screenHeight * 0.4
    local id = Show(quiet, width, height, 0, height * 0.02, height * 0.03, 0, 42350, { 0.4, 0.4, 0.4 }, { 0.11, 0.11, 0.11 })
    if id == 0 then quiet:Hide() return end
    -- The panel sits in the bottom left corner, so its top left is at 0 and screenHeight - height.
    local function scale(value, whole) return math.floor(value / whole * 100000 + 0.5) end
    Capture(quiet, string.format("%d:%%d:0:%d:%d:%d", id, scale(screenHeight - height, screenHeight),
      scale(width, screenWidth), scale(height, screenHeight)))
  elseif (event == "SCREENSHOT_SUCCEEDED" or event == "SCREENSHOT_FAILED") and pending then
    if event == "SCREENSHOT_SUCCEEDED" and record then
      table.insert(ToFPortraitCaptures, 1, string.format(record, time()))
      while #ToFPortraitCaptures > 12 do table.remove(ToFPortraitCaptures) end
    end
    pending:Hide()
    pending, record = nil, nil
  end
end)

SLASH_MELLARIOPORTRAIT1 = "/portrait"
SlashCmdList.MELLARIOPORTRAIT = function()
  local side = UIParent:GetHeight() * 0.68
  if Show(portrait, side, side, side * 0.01, side * 0.015, side * 0.04, side * 0.04, 42349, { 0, 1, 0 }, { 1, 0, 0 }) == 0 then
    portrait:Hide()
    return
  end
  Capture(portrait, nil)
end
