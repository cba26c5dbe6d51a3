-- ゆっくりMovieMaker3 が出力するキャラ素材の拡張アニメーション。
-- @キャラ素材.anm の @立ち絵 から読み込まれ、パーツごとの定期アニメーションの
-- 画像名の後ろに付く文字列(例: km03)を …String, AryMaeKumiString, AryUshiroKumiString, MarkString に入れる。
-- 下の KakuchouAnimation と KakuchouAnimationMark の中身は、設定の拡張アニメーションで置き換えられる。

TeikiMark = false

-- 定期アニメーション: KAISHI 秒から、KANKAKU 秒おきに JIKAN 秒かけて 01,02,… の画像を順に出す。
-- 往復型は最後の画像を CHUKAN コマ続けてから逆順に戻る。アニメーションしていない間は "" を返す。
function TeikiAnimation(BANGOU, MOJI, PARTS, TYPE, KAISHI, KANKAKU, JIKAN, CHUKAN)
	local folder = CHARA_SOZAI..CharaFolder..CN.."\\"..PARTS.."\\"
	if TeikiMark then folder = CHARA_SOZAI.."小道具\\マーク\\" end
	local base = folder..string.format("%02d", BANGOU)
	local n = 0
	while true do
		local k = string.format("%02d", n + 1)..".png"
		if os.rename(base..MOJI..k, base..MOJI..k) == nil and os.rename(base.."m1"..MOJI..k, base.."m1"..MOJI..k) == nil and os.rename(base.."u1"..MOJI..k, base.."u1"..MOJI..k) == nil then break end
		n = n + 1
	end
	if n == 0 or JIKAN <= 0 then return "" end

	local seq = {}
	for i = 1, n do seq[#seq + 1] = i end
	if TYPE == "往復" then
		for i = 1, CHUKAN do seq[#seq + 1] = n end
		for i = n - 1, 1, -1 do seq[#seq + 1] = i end
	end

	local t = obj.time - KAISHI
	if t < 0 then return "" end
	local p = t % (JIKAN + KANKAKU)
	if p >= JIKAN then return "" end
	return MOJI..string.format("%02d", seq[math.floor(p / JIKAN * #seq) + 1])
end

function KakuchouAnimation()
【拡張アニメーション】
end

function KakuchouAnimationMark()
	if MarkNumber < 0 then return end
	TeikiMark = true
【拡張アニメーション（マーク）】
	TeikiMark = false
end
